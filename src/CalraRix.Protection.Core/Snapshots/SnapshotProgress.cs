namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// Reports progress during snapshot creation.
/// </summary>
public sealed record SnapshotProgress
{
    /// <summary>
    /// Current snapshot phase.
    /// </summary>
    public ProtectionPhase Phase { get; init; } = ProtectionPhase.Copying;

    /// <summary>
    /// Number of items processed so far.
    /// </summary>
    public int FilesProcessed { get; init; }

    /// <summary>
    /// Total items discovered by scanning.
    /// </summary>
    public int FilesTotal { get; init; }

    /// <summary>
    /// Bytes processed so far.
    /// </summary>
    public long BytesProcessed { get; init; }

    /// <summary>
    /// Relative path of the item currently being processed.
    /// </summary>
    public string CurrentPath { get; init; } =
        string.Empty;
}
