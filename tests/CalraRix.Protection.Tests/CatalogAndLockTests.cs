using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class CatalogAndLockTests : IDisposable
{
    private readonly GuardWorld _w = new();

    public void Dispose() => _w.Dispose();

    [Fact]
    public void A_second_holder_is_refused_while_the_lock_is_held()
    {
        _w.Write("a.txt", "a");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        string id;
        using (new LocalArchiveLock(_w.ArchiveRoot).Acquire())
        {
            // The services re-enter the lock this process already holds.
            id = s.Snapshots.CreateSnapshot(job.Id).SnapshotId;
            // While the lease is held the lock file is open without sharing, so any other
            // exclusive open fails.
            Assert.Throws<IOException>(() => new FileStream(_w.Paths.LockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        }

        // Another holder of the lock file (as another process would hold it) refuses every lease.
        using (new FileStream(_w.Paths.LockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var refused = Assert.Throws<ArchiveLockedException>(() => s.Snapshots.CreateSnapshot(job.Id));
            // The exception carries the full path of the archive root, not the relative path the
            // test passed in.
            Assert.Equal(Path.GetFullPath(_w.ArchiveRoot), refused.ArchiveRoot);
            Assert.Throws<ArchiveLockedException>(() => s.Restore.Browse(job.Id, id));
        }

        // Once the other handle is closed, leases are granted again.
        Assert.True(s.Snapshots.CreateSnapshot(job.Id).IsCommitted);
    }

    [Fact]
    public void Compatibility_accepts_its_own_descriptor_and_refuses_newer_or_foreign_ones()
    {
        _w.Write("a.txt", "a");
        var s = _w.Services();
        s.Snapshots.CreateSnapshot(s.Jobs.CreateJob(_w.Request()).Id);
        var own = _w.Archive.ReadDescriptor()!;

        ArchiveCompatibility.EnsureReadable(own);
        // A newer format version and a different format name are both refused, even with every
        // other field unchanged.
        Assert.Throws<UnsupportedArchiveException>(() => ArchiveCompatibility.EnsureReadable(own with { ArchiveFormatVersion = 2 }));
        Assert.Throws<UnsupportedArchiveException>(() => ArchiveCompatibility.EnsureReadable(own with { Format = "other.backup" }));
    }
}
