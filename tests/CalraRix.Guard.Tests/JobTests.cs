/*
 * These tests run the Guard job services end to end inside a temporary GuardWorld. They cover
 * refusing bad job requests, the job lifecycle, and rebuilding the catalog from the archive after
 * its file is lost. Snapshots move source files into the archive, and browse, restore, retention
 * and verification then read them back out. Several tests change archive files on disk directly,
 * such as a manifest or a content object, to show that hash and presence checks stop work first.
 * ManifestFile gives the path to a snapshot's manifest.json for that tampering.
 */
using CalraRix.Guard.Application.Jobs;
using CalraRix.Guard.Application.Restore;
using CalraRix.Protection.Core.Diagnostics;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Verification;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Guard.Tests;

public sealed class JobTests
{
    /// <summary>
    /// Each kind changes one part of an otherwise valid request or of the archive state. Errors are
    /// matched by prefix, so an error may carry extra text after the expected start.
    /// </summary>
    [Theory]
    [InlineData("blank", "Choose a folder to protect.")]
    [InlineData("missing-source", "The folder to protect does not exist")]
    [InlineData("same", "The archive location must be different from the source folder.")]
    [InlineData("archive-in-source", "The archive location must not be inside the source folder.")]
    [InlineData("source-in-archive", "The source folder must not be inside the archive location.")]
    [InlineData("foreign", "The archive location already contains other files.")]
    [InlineData("retention", "Keep-last-N retention requires a count of at least 1.")]
    [InlineData("taken", "This archive location is already protecting")]
    public void Invalid_job_definitions_are_refused_with_their_message(string kind, string message)
    {
        using var w = new GuardWorld();
        var jobs = w.Services().Jobs;
        // The folder is created for every case so that the source path in the source-in-archive
        // case names a folder that exists.
        Directory.CreateDirectory(Path.Combine(w.ArchiveRoot, "inner"));
        if (kind == "foreign")
            File.WriteAllText(Path.Combine(w.ArchiveRoot, "notes.txt"), "not Guard's");
        var request = w.Request();
        // The foreign and taken kinds fall to the default arm and keep the valid request, so their
        // failure comes only from what is already in the archive root.
        request = kind switch
        {
            "blank" => request with { SourceRootPath = " ", ArchiveRootPath = "" },
            "missing-source" => request with { SourceRootPath = Path.Combine(w.Root, "absent") },
            "same" => request with { ArchiveRootPath = w.Source },
            "archive-in-source" => request with { ArchiveRootPath = Path.Combine(w.Source, "archive") },
            "source-in-archive" => request with { SourceRootPath = Path.Combine(w.ArchiveRoot, "inner") },
            "retention" => request with { Retention = RetentionPolicy.KeepLast(0) },
            _ => request,
        };
        // For every kind except source-in-archive the folder is removed again, so the archive root
        // holds no extra entry in those cases.
        if (kind != "source-in-archive")
            Directory.Delete(Path.Combine(w.ArchiveRoot, "inner"));
        // A first, valid job is created from a separate source folder over the same archive root,
        // so the request under test targets an archive that is already in use.
        if (kind == "taken")
            jobs.CreateJob(w.Request() with { SourceRootPath = Directory.CreateDirectory(Path.Combine(w.Root, "other")).FullName });

        var error = Assert.Throws<JobValidationException>(() => jobs.CreateJob(request));

        Assert.Contains(error.Errors, e => e.StartsWith(message, StringComparison.Ordinal));
        // A refused request adds no job to the archive. Only the taken case has one job, the one
        // created before the refusal.
        Assert.Equal(kind == "taken" ? 1 : 0, w.Archive.ListJobIds().Count);
    }

    [Fact]
    public void Job_is_updated_forgotten_adopted_rebuilt_and_deleted()
    {
        using var w = new GuardWorld();
        w.Write("a.txt", "a");
        var catalog = w.OpenCatalog();
        var s = w.Services(catalog: catalog);
        var job = s.Jobs.CreateJob(w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);

        // The forgotten job is later adopted from the archive, so this rename and retention change
        // must already be saved there.
        s.Jobs.UpdateJob(job with { Name = "Renamed", Retention = RetentionPolicy.KeepLast(2) });
        s.Jobs.ForgetJob(job.Id);
        Assert.Null(s.Jobs.GetJob(job.Id));
        // The same request names the job "Another", yet the adopted job comes back with the old
        // id, the name "Renamed" and a keep count of 2. The definition stored in the archive wins
        // over the new request.
        var adopted = s.Jobs.CreateJob(w.Request() with { Name = "Another" });
        Assert.Equal((job.Id, "Renamed", 2), (adopted.Id, adopted.Name, adopted.Retention.KeepCount));
        Assert.Equal(job.Id, Assert.Single(s.Jobs.ListJobs()).Id);

        // The catalog is disposed before its file is deleted. New services then start with no
        // catalog, and EnsureCatalogReflectsArchive must restore both the job and its snapshot
        // from the archive alone.
        catalog.Dispose();
        File.Delete(w.Paths.CatalogFile);
        var jobs = w.Services().Jobs;
        jobs.EnsureCatalogReflectsArchive();
        Assert.Equal("Renamed", jobs.GetJob(job.Id)!.Name);
        Assert.Equal(snapshot.SnapshotId, Assert.Single(jobs.ListSnapshots(job.Id)).Id);

        // After DeleteJobAndData, both the catalog and the archive's job list must be empty.
        jobs.DeleteJobAndData(job.Id);
        Assert.Empty(jobs.ListJobs());
        Assert.Empty(w.Archive.ListJobIds());
    }

    [Fact]
    public void First_snapshot_is_full_the_next_incremental_against_it_and_the_catalog_records_both()
    {
        using var w = new GuardWorld();
        w.Write("a.txt", "one");
        w.Write("sub/b.txt", "two");
        w.Write("scratch.tmp", "excluded");
        var s = w.Services();
        // The "*.tmp" exclusion leaves scratch.tmp out, so the first snapshot adds only a.txt and
        // sub/b.txt, giving Added = 2.
        var job = s.Jobs.CreateJob(w.Request() with { ExclusionPatterns = ["*.tmp"] });

        var first = s.Snapshots.CreateSnapshot(job.Id);
        w.Write("a.txt", "one, changed");
        File.Delete(Path.Combine(w.Source, "sub", "b.txt"));
        w.Write("c.txt", "three");
        // Between the two snapshots a.txt changes, sub/b.txt is deleted and c.txt is new. That
        // gives the (1, 1, 1) counts for added, modified and deleted.
        var second = s.Snapshots.CreateSnapshot(job.Id);

        Assert.True(first.IsCommitted && second.IsCommitted);
        Assert.Null(first.ParentSnapshotId);
        Assert.Equal(2, first.Summary.Added);
        Assert.Equal(first.SnapshotId, second.ParentSnapshotId);
        Assert.Equal((1, 1, 1), (second.Summary.Added, second.Summary.Modified, second.Summary.Deleted));
        // The ids are sorted before comparing, so the test does not depend on the order in which
        // ListSnapshots returns them.
        Assert.Equal(new[] { first.SnapshotId, second.SnapshotId }, s.Jobs.ListSnapshots(job.Id).Select(x => x.Id).Order());
        Assert.Equal(second.CreatedUtc, s.Jobs.GetJob(job.Id)!.LastSnapshotUtc);
    }

    [Fact]
    public void Parent_manifest_that_no_longer_matches_its_hash_blocks_the_next_snapshot()
    {
        using var w = new GuardWorld();
        w.Write("a.txt", "one");
        var s = w.Services();
        var job = s.Jobs.CreateJob(w.Request());
        var first = s.Snapshots.CreateSnapshot(job.Id);
        // Appending one space changes the manifest's bytes, so they no longer match the hash
        // recorded for the parent snapshot.
        File.AppendAllText(ManifestFile(w, job.Id, first.SnapshotId), " ");

        Assert.Throws<SnapshotParentManifestUnreadableException>(() => s.Snapshots.CreateSnapshot(job.Id));
        // The refused attempt commits nothing, and the archive still holds only the first
        // snapshot.
        Assert.Single(w.Archive.ListCommittedSnapshotIds(job.Id));
    }

    [Fact]
    public void Browse_with_a_filter_then_restore_a_selection_into_a_target()
    {
        using var w = new GuardWorld();
        w.Write("docs/a.txt", "alpha");
        w.Write("docs/b.md", "beta");
        w.Write("c.txt", "gamma");
        var s = w.Services();
        var job = s.Jobs.CreateJob(w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);

        // The "docs/" filter returns both files under docs. It is checked separately from the
        // plan, which selects only some of them.
        var found = s.Restore.Browse(job.Id, snapshot.SnapshotId, "docs/");
        var target = RestoreService.DefaultDestination(w.RestoreRoot, job.Name, snapshot.SnapshotId);
        // Only docs/a.txt and c.txt are selected, so docs/b.md must not appear in the target even
        // though Browse listed it.
        var plan = s.Restore.BuildPlan(job.Id, snapshot.SnapshotId, ["docs/a.txt", "c.txt"], target, CollisionPolicy.SkipExisting);
        var result = s.Restore.Execute(plan, job.Id);

        Assert.Equal(new[] { "docs/a.txt", "docs/b.md" }, found.Select(e => e.Path).Order());
        Assert.Equal((RestoreStatus.Completed, 2), (result.Status, result.RestoredCount));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "docs", "a.txt")));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(target, "c.txt")));
        Assert.False(File.Exists(Path.Combine(target, "docs", "b.md")));
        // In this example the default destination joins the base, a "Restored from Guard" folder,
        // the job name with '/' turned into '_' ("A/B" becomes "A_B"), and the snapshot id.
        Assert.Equal(Path.Combine("base", "Restored from Guard", "A_B", "S1"), RestoreService.DefaultDestination("base", "A/B", "S1"));
    }

    [Fact]
    public void Stale_plan_and_altered_manifest_are_refused_before_anything_is_written()
    {
        using var w = new GuardWorld();
        w.Write("a.txt", "alpha");
        var s = w.Services();
        var job = s.Jobs.CreateJob(w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);
        var target = Path.Combine(w.RestoreRoot, "out");
        // An empty selection plans the whole snapshot, which here is the single item for a.txt.
        var plan = s.Restore.BuildPlan(job.Id, snapshot.SnapshotId, [], target, CollisionPolicy.SkipExisting);
        // Deleting the item's content object makes the plan stale. Execute must report a.txt as
        // missing and never create the target directory.
        File.Delete(w.Paths.ContentObjectFile(Assert.Single(plan.Items).Hash));

        var stale = Assert.Throws<RestorePlanStaleException>(() => s.Restore.Execute(plan, job.Id));
        Assert.Equal(new[] { "a.txt" }, stale.MissingPaths);
        Assert.False(Directory.Exists(target));

        // A manifest whose bytes no longer match its hash is refused by Browse as well as by
        // snapshot creation.
        File.AppendAllText(ManifestFile(w, job.Id, snapshot.SnapshotId), " ");
        Assert.Throws<ManifestIntegrityException>(() => s.Restore.Browse(job.Id, snapshot.SnapshotId));
    }

    [Fact]
    public void Retention_preview_changes_nothing_and_run_leaves_the_kept_snapshot_whole()
    {
        using var w = new GuardWorld();
        w.Write("kept.txt", "unchanged all along");
        w.Write("a.txt", "v1");
        var s = w.Services();
        var job = s.Jobs.CreateJob(w.Request());
        var first = s.Snapshots.CreateSnapshot(job.Id);
        w.Write("a.txt", "version 2");
        var second = s.Snapshots.CreateSnapshot(job.Id);
        // There are three distinct contents: kept.txt, "v1" and "version 2". kept.txt is the same
        // in both snapshots, so it is stored once, which gives the object count of 3.
        var objects = new LocalRetentionStore(w.ArchiveRoot);

        // The preview lists the first snapshot for deletion. The next assertion shows that both
        // snapshots and all three objects are still there afterwards.
        var preview = s.Retention.Preview(job.Id, RetentionPolicy.KeepLast(1));
        Assert.Equal(new[] { first.SnapshotId }, preview.SnapshotsToDelete);
        Assert.Equal((2, 3), (w.Archive.ListCommittedSnapshotIds(job.Id).Count, objects.ListObjects().Count));

        var result = s.Retention.Run(job.Id, RetentionPolicy.KeepLast(1));

        // Only the object for "v1" is deleted. The object for kept.txt is still used by the second
        // snapshot and survives, which the restore below proves.
        Assert.Equal((true, 1, 1), (result.Executed, result.SnapshotsDeleted, result.ObjectsDeleted));
        Assert.Equal(new[] { second.SnapshotId }, w.Archive.ListCommittedSnapshotIds(job.Id));
        // A run writes exactly one log file to the job's retention log directory.
        Assert.Single(Directory.GetFiles(w.Paths.RetentionLogDirectory(job.Id)));
        var target = Path.Combine(w.RestoreRoot, "kept");
        var restored = s.Restore.Execute(s.Restore.BuildPlan(job.Id, second.SnapshotId, [], target, CollisionPolicy.SkipExisting), job.Id);
        Assert.Equal((RestoreStatus.Completed, 2), (restored.Status, restored.RestoredCount));
        Assert.Equal("unchanged all along", File.ReadAllText(Path.Combine(target, "kept.txt")));
    }

    [Fact]
    public void Verify_passes_after_a_run()
    {
        using var w = new GuardWorld();
        w.Write("a.txt", "alpha");
        var s = w.Services();
        var job = s.Jobs.CreateJob(w.Request());
        var snapshot = s.Snapshots.CreateSnapshot(job.Id);

        // A full verification of a freshly committed snapshot must pass.
        Assert.Equal(VerificationOutcome.Passed, s.Verifier.Verify(job.Id, snapshot.SnapshotId, VerificationLevel.Full).Outcome);
    }

    private static string ManifestFile(GuardWorld w, string jobId, string snapshotId) =>
        Path.Combine(w.Paths.SnapshotDirectory(jobId, snapshotId), "manifest.json");
}
