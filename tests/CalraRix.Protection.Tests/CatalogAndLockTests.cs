using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class CatalogAndLockTests : IDisposable
{
    private readonly TestArchive _a = new();

    public void Dispose() => _a.Dispose();

    [Fact]
    public void Catalog_keeps_jobs_and_snapshots_and_rebuilds_them_from_the_archive()
    {
        _a.Write("a.txt", "a");
        _a.Job = _a.Job with { Exclusions = [new ExclusionRule("*.tmp")], Retention = RetentionPolicy.KeepLast(3) };
        var snapshot = _a.Snapshot();
        _a.Store.WriteJobDescriptor(CatalogMapping.ToDescriptor(_a.Job));
        var catalogFile = Path.Combine(_a.ArchiveRoot, "catalog", "catalog.db");
        using (var catalog = new LocalArchiveCatalog(_a.ArchiveRoot))
        {
            catalog.EnsureCreated();
            catalog.UpsertJob(_a.Job);
            catalog.UpsertSnapshot(CatalogMapping.ToSnapshot(_a.Manifest(snapshot.SnapshotId), "job1", snapshot.SnapshotId));
            Assert.Equal(_a.Job, catalog.GetJob("job1")! with { Exclusions = _a.Job.Exclusions });
            Assert.Equal("*.tmp", catalog.GetJob("job1")!.Exclusions.Single().Pattern);
            Assert.Equal([snapshot.SnapshotId], catalog.ListSnapshots("job1").Select(s => s.Id));
        }

        File.Delete(catalogFile);

        using var rebuilt = new LocalArchiveCatalog(_a.ArchiveRoot);
        rebuilt.EnsureCreated();
        Assert.Empty(rebuilt.ListJobs());
        rebuilt.Rebuild(_a.Store);

        var job = Assert.Single(rebuilt.ListJobs());
        Assert.Equal((_a.Job.Id, _a.Job.SourceRootPath, 3), (job.Id, job.SourceRootPath, job.Retention.KeepCount));
        var row = Assert.Single(rebuilt.ListSnapshots("job1"));
        Assert.Equal((snapshot.SnapshotId, 1), (row.Id, row.Summary.Added));

        // A damaged manifest leaves only its own snapshot out of a rebuild.
        _a.Write("b.txt", "b");
        var damaged = _a.Snapshot();
        var manifestFile = Path.Combine(new LocalArchivePaths(_a.ArchiveRoot).SnapshotDirectory("job1", damaged.SnapshotId), "manifest.json");
        File.SetAttributes(manifestFile, FileAttributes.Normal);
        File.WriteAllText(manifestFile, "{");
        rebuilt.Rebuild(_a.Store);
        Assert.Equal([snapshot.SnapshotId], rebuilt.ListSnapshots("job1").Select(s => s.Id));
    }

    [Fact]
    public void A_second_holder_is_refused_while_the_lock_is_held()
    {
        var lockFile = Path.Combine(_a.ArchiveRoot, "guard-archive.lock");
        using (var lease = new LocalArchiveLock(_a.ArchiveRoot).Acquire())
        {
            // The store re-enters the lock this process already holds.
            _a.Write("a.txt", "a");
            Assert.True(_a.Snapshot().IsCommitted);
            Assert.Throws<IOException>(() => new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        }

        // Another holder of the lock file (as another process would hold it) refuses every lease.
        using (new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var refused = Assert.Throws<ArchiveLockedException>(() => new LocalArchiveLock(_a.ArchiveRoot).Acquire());
            Assert.Equal(Path.GetFullPath(_a.ArchiveRoot), refused.ArchiveRoot);
            Assert.Throws<ArchiveLockedException>(() => new LocalArchiveLock(_a.ArchiveRoot).AcquireRead());
        }

        new LocalArchiveLock(_a.ArchiveRoot).Acquire().Dispose();

        // A folder holding only the lock file and the catalog is not foreign data; anything else is.
        var fresh = Path.Combine(_a.Root, "fresh");
        new LocalArchiveLock(fresh).Acquire().Dispose();
        new LocalArchiveCatalog(fresh).Dispose();
        Assert.False(new LocalArchiveStore(fresh).ContainsForeignData());
        File.WriteAllText(Path.Combine(fresh, "notes.txt"), "mine");
        Assert.True(new LocalArchiveStore(fresh).ContainsForeignData());
    }

    [Fact]
    public void Compatibility_accepts_its_own_descriptor_and_refuses_newer_or_foreign_ones()
    {
        _a.Write("a.txt", "a");
        _a.Snapshot();
        var own = _a.Store.ReadDescriptor()!;

        ArchiveCompatibility.EnsureReadable(own);
        Assert.Throws<UnsupportedArchiveException>(() => ArchiveCompatibility.EnsureReadable(own with { ArchiveFormatVersion = 2 }));
        Assert.Throws<UnsupportedArchiveException>(() => ArchiveCompatibility.EnsureReadable(own with { Format = "other.backup" }));
    }
}
