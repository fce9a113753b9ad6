using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Scanning;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

/// <summary>A source folder, an archive and a restore target under one temp folder.</summary>
public sealed class TestArchive : IDisposable
{
    public TestArchive()
    {
        Root = Path.Combine(Path.GetTempPath(), "calrarix-protection-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Source);
        Job = new ProtectionJob { Id = "job1", Name = "Docs", SourceRootPath = Source, ArchiveRootPath = ArchiveRoot };
    }

    public string Root { get; }
    public string Source => Path.Combine(Root, "source");
    public string ArchiveRoot => Path.Combine(Root, "archive");
    public string Target => Path.Combine(Root, "target");
    public ProtectionJob Job { get; set; }
    public TestClock Clock { get; } = new();
    public LocalArchiveStore Store => new(ArchiveRoot);
    public IScanFileSystem ScanFileSystem { get; set; } = new LocalScanFileSystem();
    public ISourceReader SourceReader { get; set; } = new LocalSourceReader();

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Source, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Scan, compare against the latest snapshot, write: the order the Guard snapshot service uses.</summary>
    public SnapshotResult Snapshot(string? parentId = null, ProtectionJob? job = null)
    {
        job ??= Job;
        var parent = parentId is null ? null : Store.ReadManifest(job.Id, parentId);
        var scan = new SourceScanner(ScanFileSystem).Scan(job.SourceRootPath, job.Exclusions, null, default);
        var changes = ChangeDetector.Compare(parent, scan);
        return new SnapshotWriter(new LocalSnapshotStore(ArchiveRoot), SourceReader, timeProvider: Clock)
            .Write(job, changes, parentId);
    }

    public SnapshotManifest Manifest(string snapshotId, string? jobId = null) => Store.ReadManifest(jobId ?? Job.Id, snapshotId)!;

    public string ObjectFile(string hash) => new LocalArchivePaths(ArchiveRoot).ContentObjectFile(hash);

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

public sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}
