/*
 * Restore tests on a GuardWorld archive. Each test writes source files, creates a job and a
 * snapshot, builds a plan from that snapshot, and executes it into RestoreRoot. The tests cover
 * the collision policies, a damaged content object, and paths that would escape the restore
 * target.
 */
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Tests;

public sealed class RestoreTests : IDisposable
{
    private readonly GuardWorld _w = new();

    public void Dispose() => _w.Dispose();

    private string TargetFile(string relative) => Path.Combine(_w.RestoreRoot, relative);

    /// <summary>
    /// When b.txt already exists: SkipExisting keeps "old", Rename keeps "old" and writes the
    /// archived copy as "b (1).txt", and Overwrite replaces it with "archived b".
    /// </summary>
    [Theory]
    [InlineData(CollisionPolicy.SkipExisting, "old", null)]
    [InlineData(CollisionPolicy.Rename, "old", "b (1).txt")]
    [InlineData(CollisionPolicy.Overwrite, "archived b", null)]
    public void Restores_a_selection_under_each_collision_policy(CollisionPolicy policy, string bAfter, string? renamed)
    {
        _w.Write("sub/b.txt", "archived b");
        _w.Write("sub/deep/c.txt", "archived c");
        _w.Write("other.txt", "not selected");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);
        // Writing a file at sub/b.txt beforehand makes it the only collision.
        Directory.CreateDirectory(TargetFile("sub"));
        File.WriteAllText(TargetFile("sub/b.txt"), "old");

        // Selecting "sub" restores sub/deep/c.txt as well, so the selection covers the whole
        // subtree, and it leaves out other.txt.
        var result = s.Restore.Execute(s.Restore.BuildPlan(job.Id, snapshot.SnapshotId, ["sub"], _w.RestoreRoot, policy), job.Id);

        Assert.Equal(bAfter, File.ReadAllText(TargetFile("sub/b.txt")));
        Assert.Equal("archived c", File.ReadAllText(TargetFile("sub/deep/c.txt")));
        Assert.False(File.Exists(TargetFile("other.txt")));
        Assert.Equal(["sub/b.txt"], result.Collisions);
        if (renamed is not null)
        {
            Assert.Equal("archived b", File.ReadAllText(TargetFile("sub/" + renamed)));
        }

        // SkipExisting restores only c.txt, so the count is 1. The other policies also write
        // b.txt, so the count is 2.
        Assert.Equal(policy == CollisionPolicy.SkipExisting ? 1 : 2, result.RestoredCount);
        // A collision alone is enough to report CompletedWithWarnings, even when every selected
        // file was written.
        Assert.Equal(RestoreStatus.CompletedWithWarnings, result.Status);
        Assert.Single(Directory.GetFiles(_w.Paths.RestoreLogDirectory(job.Id)));
        // No temporary file is left beside the restored ones.
        Assert.Equal(renamed is null ? 1 : 2, Directory.GetFiles(TargetFile("sub")).Length);
    }

    [Fact]
    public void A_corrupted_object_is_reported_and_not_written()
    {
        _w.Write("good.txt", "good");
        _w.Write("bad.txt", "bad content");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);
        var bad = _w.Archive.ReadManifest(job.Id, snapshot.SnapshotId)!.Items.Single(i => i.Path == "bad.txt");
        // Overwrites the stored object for bad.txt, so its bytes no longer match the hash the
        // manifest records.
        File.WriteAllText(_w.Paths.ContentObjectFile(bad.Hash!), "tampered");

        // An empty selection restores every item in the snapshot.
        var result = s.Restore.Execute(s.Restore.BuildPlan(job.Id, snapshot.SnapshotId, [], _w.RestoreRoot, CollisionPolicy.SkipExisting), job.Id);

        Assert.Equal(["bad.txt"], result.CorruptContent);
        Assert.Equal(1, result.FailedCount);
        // Only good.txt appears in the target, so no partial copy of the damaged item is written.
        Assert.Equal(["good.txt"], Directory.GetFiles(_w.RestoreRoot).Select(Path.GetFileName));
    }

    [Fact]
    public void A_path_that_would_leave_the_target_is_refused()
    {
        _w.Write("sub/f.txt", "f");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        var id = s.Snapshots.CreateSnapshot(job.Id).SnapshotId;

        // A link already in the target that points elsewhere is not followed.
        var outside = Path.Combine(_w.Root, "outside");
        Directory.CreateDirectory(outside);
        Directory.CreateDirectory(_w.RestoreRoot);
        // The target's "sub" is made a symbolic link to a folder outside the target, so restoring
        // sub/f.txt would pass through it.
        Directory.CreateSymbolicLink(TargetFile("sub"), outside);
        // Building the plan still succeeds. The refusal comes from Execute, when the link is met
        // on disk.
        var plan = s.Restore.BuildPlan(job.Id, id, [], _w.RestoreRoot, CollisionPolicy.Overwrite);
        Assert.Throws<RestoreContainmentException>(() => s.Restore.Execute(plan, job.Id));
        Assert.Empty(Directory.GetFileSystemEntries(outside));

        var manifestFile = Path.Combine(_w.Paths.SnapshotDirectory(job.Id, id), "manifest.json");
        // The manifest is edited to name a path that climbs out with "../". This time the
        // exception comes from BuildPlan itself, which is called with allowUntrustedManifest set.
        File.WriteAllText(manifestFile, File.ReadAllText(manifestFile).Replace("\"sub/f.txt\"", "\"../escaped.txt\""));
        Assert.Throws<RestoreContainmentException>(() =>
            s.Restore.BuildPlan(job.Id, id, [], _w.RestoreRoot, CollisionPolicy.Overwrite, allowUntrustedManifest: true));
        Assert.False(File.Exists(Path.Combine(_w.Root, "escaped.txt")));
    }
}
