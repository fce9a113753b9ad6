using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Scanning;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class SnapshotTests : IDisposable
{
    private readonly TestArchive _a = new();

    public void Dispose() => _a.Dispose();

    [Fact]
    public void Full_snapshot_commits_manifest_hash_and_shared_objects_and_honours_exclusions()
    {
        _a.Write("a.txt", "same bytes");
        _a.Write("sub/b.txt", "same bytes");
        _a.Write("sub/deep/c.txt", "other");
        _a.Write("skip.tmp", "temp");
        _a.Write("cache/x.txt", "cached");
        _a.Job = _a.Job with { Exclusions = [new ExclusionRule("*.tmp"), new ExclusionRule("cache")] };

        var result = _a.Snapshot();

        Assert.True(result.IsCommitted);
        Assert.Equal([result.SnapshotId], _a.Store.ListCommittedSnapshotIds("job1"));
        Assert.True(ManifestIntegrity.HashMatches(_a.Store.ReadManifestBytes("job1", result.SnapshotId)!,
            _a.Store.ReadManifestHash("job1", result.SnapshotId)!));
        var manifest = _a.Manifest(result.SnapshotId);
        Assert.Equal(["a.txt", "sub", "sub/b.txt", "sub/deep", "sub/deep/c.txt"], manifest.Items.Select(i => i.Path).Order());
        var hashes = manifest.Items.Where(i => i.Type == ItemType.File).ToDictionary(i => i.Path, i => i.Hash!);
        Assert.Equal(hashes["a.txt"], hashes["sub/b.txt"]);
        Assert.Equal(3, result.Summary.Added);
        Assert.Equal(2, new LocalRetentionStore(_a.ArchiveRoot).ListObjects().Count);
        Assert.All(hashes.Values, h => Assert.True(File.Exists(_a.ObjectFile(h))));
    }

    [Fact]
    public void Incremental_snapshot_records_states_carries_unchanged_content_and_skips_a_file_changed_mid_read()
    {
        _a.Write("a.txt", "one");
        _a.Write("sub/b.txt", "kept");
        _a.Write("sub/deep/c.txt", "gone soon");
        var first = _a.Snapshot();
        var firstItems = _a.Manifest(first.SnapshotId).Items.ToDictionary(i => i.Path);

        _a.Write("a.txt", "one, changed");
        _a.Write("new.txt", "new");
        var busy = _a.Write("busy.txt", "busy");
        File.Delete(Path.Combine(_a.Source, "sub", "deep", "c.txt"));
        _a.SourceReader = new ChangingReader(busy);

        var second = _a.Snapshot(first.SnapshotId);

        var items = _a.Manifest(second.SnapshotId).Items.ToDictionary(i => i.Path);
        Assert.Equal(first.SnapshotId, _a.Manifest(second.SnapshotId).ParentSnapshotId);
        Assert.Equal(ItemChangeState.Modified, items["a.txt"].State);
        Assert.Equal(ItemChangeState.Added, items["new.txt"].State);
        Assert.Equal(ItemChangeState.Unchanged, items["sub/b.txt"].State);
        Assert.Equal(firstItems["sub/b.txt"].Hash, items["sub/b.txt"].Hash);
        Assert.Equal(ItemChangeState.Deleted, items["sub/deep/c.txt"].State);
        Assert.False(items.ContainsKey("busy.txt"));
        Assert.Contains(second.Warnings, w => w.Path == "busy.txt" && w.Code == "changed-during-read");
    }

    [Fact]
    public void Browse_lists_live_items_matching_the_filter()
    {
        _a.Write("sub/deep/c.txt", "c");
        _a.Write("sub/deep/d.txt", "d");
        _a.Write("top.txt", "t");
        var first = _a.Snapshot();
        File.Delete(Path.Combine(_a.Source, "sub", "deep", "d.txt"));
        var second = _a.Snapshot(first.SnapshotId);

        var entries = SnapshotBrowser.ListLiveItems(_a.Manifest(second.SnapshotId), "DEEP");

        Assert.Equal(["sub/deep", "sub/deep/c.txt"], entries.Select(e => e.Path).Order());
    }

    [Fact]
    public void Links_are_skipped_with_a_warning()
    {
        _a.Write("real/f.txt", "f");
        Directory.CreateSymbolicLink(Path.Combine(_a.Source, "linkdir"), Path.Combine(_a.Source, "real"));
        File.CreateSymbolicLink(Path.Combine(_a.Source, "link.txt"), Path.Combine(_a.Source, "real", "f.txt"));

        var scan = new SourceScanner(new LocalScanFileSystem()).Scan(_a.Source, [], null, default);

        Assert.Equal(["real", "real/f.txt"], scan.Items.Select(i => i.RelativePath).Order());
        Assert.Equal(2, scan.Warnings.Count(w => w.Code == "reparse-skipped"));
    }

    [Fact]
    public void An_unreadable_folder_carries_its_files_forward_instead_of_deleting_them()
    {
        _a.Write("locked/f.txt", "f");
        _a.Write("open.txt", "o");
        var first = _a.Snapshot();
        _a.ScanFileSystem = new FailingFolder(Path.Combine(_a.Source, "locked"));

        var second = _a.Snapshot(first.SnapshotId);

        Assert.False(second.IsSourceComplete);
        Assert.Contains(second.Warnings, w => w.Path == "locked");
        var item = _a.Manifest(second.SnapshotId).Items.Single(i => i.Path == "locked/f.txt");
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

        public DirectoryListing List(string directoryPath) => directoryPath == failingPath
            ? new DirectoryListing { Issue = ScanIssue.AccessDenied, IssueDetail = "denied" }
            : _inner.List(directoryPath);
    }
}
