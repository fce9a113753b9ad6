namespace CalraRix.Protection.Core.Retention;

/// <summary>
/// A committed snapshot as retention sees it. <paramref name="LiveHashes"/> is null when the
/// snapshot's manifest could not be read or verified, so the objects it references are unknown.
/// </summary>
public sealed record CommittedSnapshot(string SnapshotId, DateTime CreatedUtc, IReadOnlyList<string>? LiveHashes);

/// <summary>
/// A dry-run answer to "what would retention delete". An aborted plan deletes nothing.
/// </summary>
public sealed record RetentionPlan
{
    public bool Aborted { get; init; }
    public string? AbortReason { get; init; }
    public IReadOnlyList<string> SnapshotsToDelete { get; init; } = [];
    public IReadOnlyList<string> ObjectsToDelete { get; init; } = [];
    public long EstimatedReclaimedBytes { get; init; }
    public int SurvivingSnapshotCount { get; init; }
}

/// <summary>
/// The outcome of one retention run; <see cref="Executed"/> is false when the plan aborted.
/// </summary>
public sealed record RetentionResult
{
    public required string JobId { get; init; }
    public bool Executed { get; init; }
    public bool Aborted { get; init; }
    public string? AbortReason { get; init; }
    public int SnapshotsDeleted { get; init; }
    public int ObjectsDeleted { get; init; }
    public long ReclaimedBytes { get; init; }
    public required DateTime RanUtc { get; init; }
}
