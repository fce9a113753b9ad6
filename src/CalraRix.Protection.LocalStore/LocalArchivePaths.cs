using CalraRix.Protection.Core;
using CalraRix.Protection.Core.Identifiers;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// The on-disk layout of a local archive. Every identifier that becomes a folder or file name
/// passes <see cref="ArchiveIdentifier.Require"/> first.
/// </summary>
/// <remarks>
/// guard-archive.json, guard-archive.lock, objects/ab/cd/{hash}.bin, jobs/{job}/job.json,
/// jobs/{job}/snapshots/{snapshot}/, jobs/{job}/logs/restore|retention/, jobs/{job}/verify/,
/// temp/{snapshot}/, trash/, catalog/catalog.db.
/// </remarks>
public sealed class LocalArchivePaths
{
    public LocalArchivePaths(string archiveRoot)
    {
        if (string.IsNullOrWhiteSpace(archiveRoot))
        {
            throw new ArgumentException("Archive root must be provided.", nameof(archiveRoot));
        }

        ArchiveRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(archiveRoot));
    }

    public string ArchiveRoot { get; }
    public string DescriptorFile => Path.Combine(ArchiveRoot, "guard-archive.json");
    public string LockFile => Path.Combine(ArchiveRoot, "guard-archive.lock");
    public string ObjectsRoot => Path.Combine(ArchiveRoot, "objects");
    public string JobsRoot => Path.Combine(ArchiveRoot, "jobs");
    public string TempRoot => Path.Combine(ArchiveRoot, "temp");
    public string TrashDirectory => Path.Combine(ArchiveRoot, "trash");
    public string CatalogFile => Path.Combine(ArchiveRoot, "catalog", "catalog.db");

    public string ContentObjectFile(string hashHex) =>
        Path.Combine(ArchiveRoot, ContentAddress.ObjectRelativePath(hashHex).Replace('/', Path.DirectorySeparatorChar));

    public string JobDirectory(string jobId) => Path.Combine(JobsRoot, ArchiveIdentifier.Require(jobId));
    public string SnapshotsRoot(string jobId) => Path.Combine(JobDirectory(jobId), "snapshots");

    public string SnapshotDirectory(string jobId, string snapshotId) =>
        Path.Combine(SnapshotsRoot(jobId), ArchiveIdentifier.Require(snapshotId));

    public string TempSnapshotWorkspace(string snapshotId) => Path.Combine(TempRoot, ArchiveIdentifier.Require(snapshotId));
    public string RestoreLogDirectory(string jobId) => Path.Combine(JobDirectory(jobId), "logs", "restore");
    public string RetentionLogDirectory(string jobId) => Path.Combine(JobDirectory(jobId), "logs", "retention");
    public string VerifyDirectory(string jobId) => Path.Combine(JobDirectory(jobId), "verify");

    public string VerifyFile(string jobId, string snapshotId) =>
        Path.Combine(VerifyDirectory(jobId), ArchiveIdentifier.Require(snapshotId) + ".json");
}
