namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// Returned after snapshot creation completes or fails.
/// </summary>
public sealed record SnapshotResult
{
    /// <summary>
    /// ULID string by default. Newly assigned by the protection engine.
    /// </summary>
    public required string SnapshotId { get; init; }

    /// <summary>
    /// The job that owns this snapshot.
    /// </summary>
    public required string JobId { get; init; }

    /// <summary>
    /// Null for the first snapshot (baseline).
    /// </summary>
    public string? ParentSnapshotId { get; init; }

    /// <summary>
    /// UTC time when manifest creation completed.
    /// </summary>
    public required DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Final status of the snapshot operation.
    /// </summary>
    public required SnapshotStatus Status { get; init; }

    /// <summary>
    /// Summary of changes from the prior snapshot.
    /// Zero counts for the first snapshot.
    /// </summary>
    public required ChangeSummary Summary { get; init; }

    /// <summary>
    /// Warnings generated during scanning and copying.
    /// </summary>
    public IReadOnlyList<ProtectionWarning> Warnings { get; init; } = [];

    /// <summary>
    /// True when the complete source tree was captured.
    /// False when cancellation or unrecoverable error occurred.
    /// </summary>
    public bool IsSourceComplete { get; init; } = true;

    /// <summary>
    /// Convenience flag. True when Status == Committed.
    /// </summary>
    public bool IsCommitted =>
        Status == SnapshotStatus.Committed;
}
