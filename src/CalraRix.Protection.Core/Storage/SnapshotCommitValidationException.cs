namespace CalraRix.Protection.Core.Storage;

/// <summary>
/// Thrown when a referenced content object is missing from the object store at
/// the moment of commit: integrity verification happens before the
/// catalog row flips to committed.
/// </summary>
public sealed class SnapshotCommitValidationException : Exception
{
    /// <param name="jobId">The job owning the snapshot.</param>
    /// <param name="snapshotId">The snapshot being committed.</param>
    /// <param name="missingHash">The content hash referenced but not stored.</param>
    /// <param name="path">One of the files referencing that hash.</param>
    public SnapshotCommitValidationException(string jobId, string snapshotId, string missingHash, string path)
        : base($"Snapshot '{snapshotId}' for job '{jobId}' cannot be committed: content object " +
               $"'{missingHash}' for '{path}' is missing from the store.")
    {
        // The four arguments are stored as passed, with no null checks. The message is built from
        // the same four values, so it always agrees with these properties.
        JobId = jobId;
        SnapshotId = snapshotId;
        MissingHash = missingHash;
        Path = path;
    }

    /// <summary>
    /// Get-only, so a catch block reads exactly the values the throw site supplied.
    /// </summary>
    public string JobId { get; }
    public string SnapshotId { get; }

    /// <summary>First referenced-but-missing content hash discovered.</summary>
    public string MissingHash { get; }

    /// <summary>A path in the manifest that referenced <see cref="MissingHash"/>.</summary>
    public string Path { get; }
}
