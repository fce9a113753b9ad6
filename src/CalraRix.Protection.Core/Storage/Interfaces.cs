using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Verification;

namespace CalraRix.Protection.Core.Storage;

public interface ISnapshotWriteSession : IDisposable
{
    string SnapshotId { get; }
    /// <summary>
    /// Content objects are addressed by their sha-256 hex hash (ArchiveFormat.HashAlgorithm), so
    /// identical content can map to one object.
    /// </summary>
    ContentWriteResult PutContent(Stream content);
    /// <summary>
    /// Commit and Abandon end the session; Dispose also releases the session if neither was called.
    /// </summary>
    void Commit(SnapshotManifest manifest);
    void Abandon();
}

public interface ISnapshotStore
{
    /// <summary>
    /// The caller supplies the snapshot id, expected to come from IIdGenerator.
    /// </summary>
    ISnapshotWriteSession BeginSnapshot(string snapshotId);
}

public interface IContentReader
{
    /// <summary>
    /// hashHex is the object's sha-256 in hex, the same key that PutContent produces.
    /// </summary>
    bool Exists(string hashHex);
    Stream OpenRead(string hashHex);
}

/// <summary>
/// On-disk archive metadata: descriptor, manifests, jobs and snapshots.
/// Every write is atomic (temp + rename inside the archive), never on the target.
/// </summary>
public interface IArchiveMetadataStore
{
    void WriteJobDescriptor(JobDescriptor descriptor);
    JobDescriptor ReadJobDescriptor(string jobId);
    ArchiveDescriptor ReadDescriptor();
    bool ContainsForeignData();
    IReadOnlyList<string> ListJobIds();
    IReadOnlyList<string> ListJobDirectoryIds();
    void DeleteJobData(string jobId);
    IReadOnlyList<string> ListCommittedSnapshotIds(string jobId);
    SnapshotManifest ReadManifest(string jobId, string snapshotId);
    byte[] ReadManifestBytes(string jobId, string snapshotId);
    ManifestHashFile ReadManifestHash(string jobId, string snapshotId);
}

/// <summary>
/// Auxiliary, rebuildable SQLite catalog. It never replaces the filesystem.
/// </summary>
public interface IArchiveCatalog : IDisposable
{
    void EnsureCreated();
    void UpsertJob(ProtectionJob job);
    ProtectionJob? GetJob(string jobId);
    IReadOnlyList<ProtectionJob> ListJobs();
    void DeleteJob(string jobId);
    void UpsertSnapshot(Snapshot snapshot);
    IReadOnlyList<Snapshot> ListSnapshots(string jobId);
    /// <summary>
    /// Repopulates the catalog from the archive on disk, which stays the source of truth.
    /// </summary>
    void Rebuild(IArchiveMetadataStore archive);
}

public interface IRestoreLogWriter
{
    /// <summary>
    /// Writes one line of the restore audit log, aggregated per base file. Atomic append with
    /// fsync inside the archive; <c>JobId</c> routes it to the monthly file
    /// <c>{yyyy-MM}.jsonl</c>.
    /// </summary>
    void Write(string jobId, RestoreLogEntry entry);
}

public interface IVerificationStore
{
    void WriteResult(string jobId, VerificationResult result);
    VerificationResult? ReadResult(string jobId, string snapshotId);
}

public interface IRetentionStore
{
    IReadOnlyList<StoredObject> ListObjects();
    void DeleteSnapshot(string jobId, string snapshotId);
    /// <summary>
    /// Objects are moved to quarantine first, and only PurgeQuarantine removes them for good.
    /// </summary>
    void QuarantineObject(string hash);
    void PurgeQuarantine();
}

public interface IRetentionLogWriter
{
    /// <summary>Writes one line of the retention audit log. Same convention as <see cref="IRestoreLogWriter.Write"/>.</summary>
    void Write(string jobId, RetentionLogEntry entry);
}
