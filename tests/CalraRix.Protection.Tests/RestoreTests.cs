using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class RestoreTests : IDisposable
{
    private readonly TestArchive _a = new();

    public void Dispose() => _a.Dispose();

    private RestorePlan Plan(SnapshotManifest manifest, CollisionPolicy policy, params string[] selection) =>
        RestorePlanBuilder.Build(manifest, selection, _a.Target, policy,
            new LocalContentReader(_a.ArchiveRoot), new LocalRestoreTarget());

    private RestoreResult Execute(RestorePlan plan) =>
        new RestoreExecutor(new LocalContentReader(_a.ArchiveRoot), new LocalRestoreTarget(),
            new LocalRestoreLogWriter(_a.ArchiveRoot), timeProvider: _a.Clock).Execute(plan, "job1");

    private string TargetFile(string relative) => Path.Combine(_a.Target, relative);

    [Theory]
    [InlineData(CollisionPolicy.SkipExisting, "old", null)]
    [InlineData(CollisionPolicy.Rename, "old", "b (1).txt")]
    [InlineData(CollisionPolicy.Overwrite, "archived b", null)]
    public void Restores_a_selection_under_each_collision_policy(CollisionPolicy policy, string bAfter, string? renamed)
    {
        _a.Write("sub/b.txt", "archived b");
        _a.Write("sub/deep/c.txt", "archived c");
        _a.Write("other.txt", "not selected");
        var snapshot = _a.Snapshot();
        Directory.CreateDirectory(TargetFile("sub"));
        File.WriteAllText(TargetFile("sub/b.txt"), "old");

        var result = Execute(Plan(_a.Manifest(snapshot.SnapshotId), policy, "sub"));

        Assert.Equal(bAfter, File.ReadAllText(TargetFile("sub/b.txt")));
        Assert.Equal("archived c", File.ReadAllText(TargetFile("sub/deep/c.txt")));
        Assert.False(File.Exists(TargetFile("other.txt")));
        Assert.Equal(["sub/b.txt"], result.Collisions);
        if (renamed is not null)
        {
            Assert.Equal("archived b", File.ReadAllText(TargetFile("sub/" + renamed)));
        }

        Assert.Equal(policy == CollisionPolicy.SkipExisting ? 1 : 2, result.RestoredCount);
        Assert.Equal(RestoreStatus.CompletedWithWarnings, result.Status);
        Assert.Single(Directory.GetFiles(Path.Combine(_a.ArchiveRoot, "jobs", "job1", "logs", "restore")));
        // No temporary file is left beside the restored ones.
        Assert.Equal(renamed is null ? 1 : 2, Directory.GetFiles(TargetFile("sub")).Length);
    }

    [Fact]
    public void A_corrupted_object_is_reported_and_not_written()
    {
        _a.Write("good.txt", "good");
        _a.Write("bad.txt", "bad content");
        var manifest = _a.Manifest(_a.Snapshot().SnapshotId);
        File.WriteAllText(_a.ObjectFile(manifest.Items.Single(i => i.Path == "bad.txt").Hash!), "tampered");

        var result = Execute(Plan(manifest, CollisionPolicy.SkipExisting));

        Assert.Equal(["bad.txt"], result.CorruptContent);
        Assert.Equal(1, result.FailedCount);
        Assert.Equal(["good.txt"], Directory.GetFiles(_a.Target).Select(Path.GetFileName));
    }

    [Fact]
    public void A_path_that_would_leave_the_target_is_refused()
    {
        _a.Write("sub/f.txt", "f");
        var manifest = _a.Manifest(_a.Snapshot().SnapshotId);
        var escaping = manifest with
        {
            Items = [new ManifestItem { Path = "../escaped.txt", Type = ItemType.File, State = ItemChangeState.Added, Hash = manifest.Items.Single(i => i.Path == "sub/f.txt").Hash }]
        };
        Assert.Throws<RestoreContainmentException>(() => Plan(escaping, CollisionPolicy.Overwrite));

        // A link already in the target that points elsewhere is not followed.
        var outside = Path.Combine(_a.Root, "outside");
        Directory.CreateDirectory(outside);
        Directory.CreateDirectory(_a.Target);
        Directory.CreateSymbolicLink(TargetFile("sub"), outside);
        Assert.Throws<RestoreContainmentException>(() => Execute(Plan(manifest, CollisionPolicy.Overwrite)));
        Assert.Empty(Directory.GetFileSystemEntries(outside));
        Assert.False(File.Exists(Path.Combine(_a.Root, "escaped.txt")));
    }
}
