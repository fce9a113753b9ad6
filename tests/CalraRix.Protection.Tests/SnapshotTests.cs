using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class SnapshotTests : IDisposable
{
    private readonly GuardWorld _w = new();

    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Keys are relative paths with forward slashes, as the archive records them.
    /// </summary>
    private Dictionary<string, ManifestItem> Items(SnapshotResult result) =>
        _w.Archive.ReadManifest(result.JobId, result.SnapshotId)!.Items.ToDictionary(i => i.Path);

    [Fact]
    public void Full_snapshot_commits_manifest_hash_and_shared_objects_and_honours_exclusions()
    {
        _w.Write("a.txt", "same bytes");
        // Same bytes as a.txt, so both files must share one content object.
        _w.Write("sub/b.txt", "same bytes");
        _w.Write("sub/deep/c.txt", "other");
        _w.Write("skip.tmp", "temp");
        _w.Write("cache/x.txt", "cached");
        var s = _w.Services();
        // "cache" drops the whole folder and its contents, while "*.tmp" matches by name.
        var job = s.Jobs.CreateJob(_w.Request() with { ExclusionPatterns = ["*.tmp", "cache"] });

        var result = s.Snapshots.CreateSnapshot(job.Id);

        Assert.True(result.IsCommitted);
        Assert.Equal([result.SnapshotId], _w.Archive.ListCommittedSnapshotIds(job.Id));
        Assert.True(ManifestIntegrity.HashMatches(_w.Archive.ReadManifestBytes(job.Id, result.SnapshotId)!,
            _w.Archive.ReadManifestHash(job.Id, result.SnapshotId)!));
        var items = Items(result);
        // Folders are manifest items too.
        Assert.Equal(["a.txt", "sub", "sub/b.txt", "sub/deep", "sub/deep/c.txt"], items.Keys.Order());
        Assert.Equal(items["a.txt"].Hash, items["sub/b.txt"].Hash);
        // Only the three files count as added, not the folders.
        Assert.Equal(3, result.Summary.Added);
        // Two objects: one for "same bytes", one for "other".
        Assert.Equal(2, new LocalRetentionStore(_w.ArchiveRoot).ListObjects().Count);
        Assert.All(items.Values.Where(i => i.Type == ItemType.File), i => Assert.True(File.Exists(_w.Paths.ContentObjectFile(i.Hash!))));
    }

    [Fact]
    public void Incremental_snapshot_records_states_carries_unchanged_content_and_skips_a_file_changed_mid_read()
    {
        _w.Write("a.txt", "one");
        _w.Write("sub/b.txt", "kept");
        _w.Write("sub/deep/c.txt", "gone soon");
        // The changing reader only touches busy.txt, which first appears before the second
        // snapshot.
        var s = _w.Services(sourceReader: new ChangingReader(Path.Combine(_w.Source, "busy.txt")));
        var job = s.Jobs.CreateJob(_w.Request());
        var first = s.Snapshots.CreateSnapshot(job.Id);

        _w.Write("a.txt", "one, changed");
        _w.Write("new.txt", "new");
        _w.Write("busy.txt", "busy");
        // A file that existed in the parent snapshot stays in the manifest, marked Deleted.
        File.Delete(Path.Combine(_w.Source, "sub", "deep", "c.txt"));

        var second = s.Snapshots.CreateSnapshot(job.Id);

        var items = Items(second);
        Assert.Equal(first.SnapshotId, second.ParentSnapshotId);
        Assert.Equal(ItemChangeState.Modified, items["a.txt"].State);
        Assert.Equal(ItemChangeState.Added, items["new.txt"].State);
        Assert.Equal(ItemChangeState.Unchanged, items["sub/b.txt"].State);
        Assert.Equal(Items(first)["sub/b.txt"].Hash, items["sub/b.txt"].Hash);
        Assert.Equal(ItemChangeState.Deleted, items["sub/deep/c.txt"].State);
        // A file that changed while being read is left out with a warning instead of being stored
        // half-written.
        Assert.False(items.ContainsKey("busy.txt"));
        Assert.Contains(second.Warnings, w => w.Path == "busy.txt" && w.Code == "changed-during-read");
        // Browsing leaves the deleted file out.
        Assert.Equal(["sub/deep"], s.Restore.Browse(job.Id, second.SnapshotId, "DEEP").Select(e => e.Path));
    }

    [Fact]
    public void Links_are_skipped_with_a_warning()
    {
        _w.Write("real/f.txt", "f");
        // One folder link and one file link. Neither is followed, each yields one reparse-skipped
        // warning, and real/f.txt is stored once.
        Directory.CreateSymbolicLink(Path.Combine(_w.Source, "linkdir"), Path.Combine(_w.Source, "real"));
        File.CreateSymbolicLink(Path.Combine(_w.Source, "link.txt"), Path.Combine(_w.Source, "real", "f.txt"));
        var s = _w.Services();

        var result = s.Snapshots.CreateSnapshot(s.Jobs.CreateJob(_w.Request()).Id);

        Assert.Equal(["real", "real/f.txt"], Items(result).Keys.Order());
        Assert.Equal(2, result.Warnings.Count(w => w.Code == "reparse-skipped"));
    }

    [Fact]
    public void An_unreadable_folder_carries_its_files_forward_instead_of_deleting_them()
    {
        _w.Write("locked/f.txt", "f");
        _w.Write("open.txt", "o");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        s.Snapshots.CreateSnapshot(job.Id);

        // The rescan cannot list "locked". Its files are carried over from the parent as Unchanged
        // with their hashes, and the snapshot is marked incomplete rather than recording them as
        // deleted.
        var second = _w.Services(scanFileSystem: new FailingFolder(Path.Combine(_w.Source, "locked"))).Snapshots.CreateSnapshot(job.Id);

        Assert.False(second.IsSourceComplete);
        Assert.Contains(second.Warnings, w => w.Path == "locked");
        var item = Items(second)["locked/f.txt"];
        Assert.Equal(ItemChangeState.Unchanged, item.State);
        Assert.NotNull(item.Hash);
    }

    /// <summary>Appends to one file as it is opened, the way an editor saving mid-read would.</summary>
    private sealed class ChangingReader(string changingPath) : ISourceReader
    {
        private readonly LocalSourceReader _inner = new();
        public SourceFileState TryGetState(string fullPath) => _inner.TryGetState(fullPath)!;

        public SourceOpenResult Open(string fullPath)
        {
            var result = _inner.Open(fullPath);
            // The append happens after the file is opened, so its state differs from the state
            // taken before the read.
            if (fullPath == changingPath)
            {
                File.AppendAllText(fullPath, " more");
            }

            return result;
        }
    }

    /// <summary>Reports one folder as unreadable, as an access-denied listing would.</summary>
    private sealed class FailingFolder(string failingPath) : IScanFileSystem
    {
        private readonly LocalScanFileSystem _inner = new();
        public bool DirectoryExists(string path) => _inner.DirectoryExists(path);

        /// <summary>
        /// The failure is reported through the listing's Issue, not thrown.
        /// </summary>
        public DirectoryListing List(string directoryPath) => directoryPath == failingPath
            ? new DirectoryListing { Issue = ScanIssue.AccessDenied, IssueDetail = "denied" }
            : _inner.List(directoryPath);
    }
}
