using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Retention;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class RetentionTests : IDisposable
{
    private readonly TestArchive _a = new();

    public void Dispose() => _a.Dispose();

    private List<CommittedSnapshot> Committed(string jobId) => _a.Store.ListCommittedSnapshotIds(jobId)
        .Select(id => _a.Manifest(id, jobId))
        .Select(m => new CommittedSnapshot(m.SnapshotId, m.CreatedUtc,
            m.Items.Where(i => i.Type == ItemType.File && i.State != ItemChangeState.Deleted).Select(i => i.Hash!).ToList()))
        .ToList();

    public static TheoryData<RetentionPolicy> Policies => new() { RetentionPolicy.KeepLast(1), RetentionPolicy.OlderThanDays(1) };

    [Theory]
    [MemberData(nameof(Policies))]
    public void Plans_and_applies_retention_keeping_objects_still_referenced(RetentionPolicy policy)
    {
        // Three daily snapshots of job1; job2 (same archive) shares one file's content.
        var ids = new List<string>();
        _a.Write("shared.txt", "shared");
        foreach (var day in new[] { "day0", "day1", "day2" })
        {
            _a.Write("daily.txt", day);
            ids.Add(_a.Snapshot(ids.LastOrDefault()).SnapshotId);
            _a.Clock.Now = _a.Clock.Now.AddDays(1);
        }

        var otherSource = Path.Combine(_a.Root, "other");
        Directory.CreateDirectory(otherSource);
        File.WriteAllText(Path.Combine(otherSource, "copy.txt"), "day0");
        var otherJob = _a.Job with { Id = "job2", SourceRootPath = otherSource };
        _a.Snapshot(job: otherJob);
        var objectsBefore = new LocalRetentionStore(_a.ArchiveRoot).ListObjects();
        var day1Hash = _a.Manifest(ids[1]).Items.Single(i => i.Path == "daily.txt").Hash!;
        var day0Hash = _a.Manifest(ids[0]).Items.Single(i => i.Path == "daily.txt").Hash!;

        var store = new LocalRetentionStore(_a.ArchiveRoot);
        var plan = RetentionPlanner.BuildPlan("job1", Committed("job1"), store.ListObjects(), policy,
            _a.Clock.GetUtcNow().UtcDateTime.AddHours(-23), Committed("job2"));
        Assert.False(plan.Aborted);
        foreach (var id in plan.SnapshotsToDelete) store.DeleteSnapshot("job1", id);
        foreach (var hash in plan.ObjectsToDelete) store.QuarantineObject(hash);
        store.PurgeQuarantine();

        Assert.Equal([ids[0], ids[1]], plan.SnapshotsToDelete.Order());
        Assert.Equal([ids[2]], _a.Store.ListCommittedSnapshotIds("job1"));
        Assert.Equal(1, plan.SurvivingSnapshotCount);
        Assert.Equal([day1Hash], plan.ObjectsToDelete);
        Assert.Equal(objectsBefore.Count - 1, store.ListObjects().Count);
        Assert.True(File.Exists(_a.ObjectFile(day0Hash)));
        Assert.True(File.Exists(_a.ObjectFile(_a.Manifest(ids[2]).Items.Single(i => i.Path == "shared.txt").Hash!)));
        Assert.False(Directory.Exists(Path.Combine(_a.ArchiveRoot, "trash")));
    }

    [Fact]
    public void A_snapshot_with_unknown_references_aborts_the_plan()
    {
        var now = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);
        var candidates = new[]
        {
            new CommittedSnapshot("old", now.AddDays(-9), ["h1"]),
            new CommittedSnapshot("new", now, ["h2"]),
        };
        StoredObject[] objects = [new("h1", 10), new("h2", 20)];

        var unknownOther = RetentionPlanner.BuildPlan("job1", candidates, objects, RetentionPolicy.KeepLast(1), now,
            [new CommittedSnapshot("damaged", DateTime.MinValue, null)]);
        var keepAll = RetentionPlanner.BuildPlan("job1", candidates, objects, RetentionPolicy.KeepAll, now, []);
        var invalid = RetentionPlanner.BuildPlan("job1", candidates, objects, RetentionPolicy.KeepLast(0), now, []);

        Assert.True(unknownOther.Aborted);
        Assert.Empty(unknownOther.SnapshotsToDelete);
        Assert.Empty(unknownOther.ObjectsToDelete);
        Assert.False(keepAll.Aborted);
        Assert.Empty(keepAll.SnapshotsToDelete);
        Assert.True(invalid.Aborted);
    }
}
