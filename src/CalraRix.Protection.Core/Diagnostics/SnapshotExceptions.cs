namespace CalraRix.Protection.Core.Diagnostics;

/// <summary>
/// A snapshot was requested for a job that the archive or the catalog does not hold.
/// </summary>
public sealed class SnapshotJobNotFoundException : Exception
{
    public SnapshotJobNotFoundException(string jobId)
        : base($"No protection job '{jobId}' was found.")
    {
    }
}

/// <summary>
/// The manifest of the snapshot an incremental run builds on is missing, unreadable or fails its
/// recorded hash, so the run stops before reading any source file.
/// </summary>
public sealed class SnapshotParentManifestUnreadableException : Exception
{
    public SnapshotParentManifestUnreadableException(string jobId, string snapshotId, Exception? inner = null)
        : base($"The manifest of snapshot '{snapshotId}' (job '{jobId}') is missing, unreadable or failed its " +
               "integrity check; no new snapshot can be based on it.", inner)
    {
    }
}
