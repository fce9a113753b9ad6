/*
 * Retention tests on a GuardWorld archive. A fake TimeProvider spaces the snapshots one day apart,
 * and a second job shares content with the first. The first test checks that only unreferenced
 * objects are removed after snapshots are deleted. The second checks when a run aborts instead of
 * deleting.
 */
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class RetentionTests : IDisposable
{
    private readonly GuardWorld _w = new();

    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Maps a manifest item to its content object file. Single throws unless exactly one item has
    /// that path.
    /// </summary>
    private string ObjectFile(string jobId, string snapshotId, string path) => _w.Paths.ContentObjectFile(
        _w.Archive.ReadManifest(jobId, snapshotId)!.Items.Single(i => i.Path == path).Hash!);

    /// <summary>
    /// Both policies must keep only the last snapshot. After the loop the clock is 3 days past the
    /// start, so the snapshots are 3, 2 and 1 days old, and only the 1-day-old one is not older
    /// than one day.
    /// </summary>
    public static TheoryData<RetentionPolicy> Policies => new() { RetentionPolicy.KeepLast(1), RetentionPolicy.OlderThanDays(1) };

    [Theory]
    [MemberData(nameof(Policies))]
    public void Plans_and_applies_retention_keeping_objects_still_referenced(RetentionPolicy policy)
    {
        // Three daily snapshots of one job; a second job in the same archive shares one file's content.
        var clock = new TestClock();
        var s = _w.Services(clock: clock);
        var job = s.Jobs.CreateJob(_w.Request());
        var ids = new List<string>();
        _w.Write("shared.txt", "shared");
        foreach (var day in new[] { "day0", "day1", "day2" })
        {
            _w.Write("daily.txt", day);
            ids.Add(s.Snapshots.CreateSnapshot(job.Id).SnapshotId);
            // Advanced after each snapshot, which leaves the clock three days past its start.
            clock.Now = clock.Now.AddDays(1);
        }

        var otherSource = Path.Combine(_w.Root, "other");
        Directory.CreateDirectory(otherSource);
        // This content is the same as day0's daily.txt, so job2's snapshot keeps that object
        // referenced.
        File.WriteAllText(Path.Combine(otherSource, "copy.txt"), "day0");
        // The second job is written straight into the archive, and the catalog is then synced from
        // it.
        _w.Archive.WriteJobDescriptor(CatalogMapping.ToDescriptor(job with { Id = "job2", SourceRootPath = otherSource }));
        s.Jobs.EnsureCatalogReflectsArchive();
        s.Snapshots.CreateSnapshot("job2");
        var objects = new LocalRetentionStore(_w.ArchiveRoot);
        var objectsBefore = objects.ListObjects().Count;
        var day1Object = ObjectFile(job.Id, ids[1], "daily.txt");

        var result = s.Retention.Run(job.Id, policy);

        // The run deletes ids[0] and ids[1], but only one object: day1's content. Day0 is still
        // used by job2, and shared.txt and day2 are used by ids[2].
        Assert.Equal((true, 2, 1), (result.Executed, result.SnapshotsDeleted, result.ObjectsDeleted));
        Assert.Equal([ids[2]], _w.Archive.ListCommittedSnapshotIds(job.Id));
        Assert.Equal(objectsBefore - 1, objects.ListObjects().Count);
        Assert.False(File.Exists(day1Object));
        Assert.True(File.Exists(ObjectFile("job2", _w.Archive.ListCommittedSnapshotIds("job2").Single(), "copy.txt")));
        Assert.True(File.Exists(ObjectFile(job.Id, ids[2], "shared.txt")));
        // The trash folder is gone after the run has applied its deletions.
        Assert.False(Directory.Exists(_w.Paths.TrashDirectory));
    }

    [Fact]
    public void A_snapshot_with_unknown_references_aborts_the_plan()
    {
        _w.Write("a.txt", "a");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        var first = s.Snapshots.CreateSnapshot(job.Id);
        s.Snapshots.CreateSnapshot(job.Id);
        // Appending a space alters the first snapshot's manifest file, which is expected to abort
        // a deleting plan and leave both snapshots.
        File.AppendAllText(Path.Combine(_w.Paths.SnapshotDirectory(job.Id, first.SnapshotId), "manifest.json"), " ");

        var unknown = s.Retention.Run(job.Id, RetentionPolicy.KeepLast(1));
        // KeepAll does not abort despite the altered manifest, and deletes nothing.
        var keepAll = s.Retention.Run(job.Id, RetentionPolicy.KeepAll);
        // A keep count of zero makes the run abort.
        var invalid = s.Retention.Run(job.Id, RetentionPolicy.KeepLast(0));

        Assert.True(unknown.Aborted);
        Assert.Equal(2, _w.Archive.ListCommittedSnapshotIds(job.Id).Count);
        Assert.Equal((false, 0), (keepAll.Aborted, keepAll.SnapshotsDeleted));
        Assert.True(invalid.Aborted);
    }

    /// <summary>
    /// A fixed start time makes the snapshot ages exact, so the day-based policy decides the same
    /// way on every run.
    /// </summary>
    private sealed class TestClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
