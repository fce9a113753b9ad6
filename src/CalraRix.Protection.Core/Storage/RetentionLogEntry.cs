namespace CalraRix.Protection.Core.Storage;

/// <summary>
/// One retention run's account, appended durably — one JSONL line — next to
/// the protection log.
///
/// Records what was deleted, what was reclaimed, what survived. A pass that
/// aborted writes one with <see cref="Aborted"/> true and nothing swept — the
/// line is the audit trail of a pass that was *attempted*, not only of one
/// that succeeded.
/// </summary>
public sealed record RetentionLogEntry
{
    /// <summary>
    /// This run's unique id, so a catalog row deleted during this run can
    /// point back at the line of this log that deleted it.
    /// </summary>
    public required string RetentionId { get; init; }

    /// <summary>UTC instant the run completed (or, for an aborted run, gave up).</summary>
    public required DateTime RanUtc { get; init; }

    /// <summary>
    /// The retention policy that was applied, in its wire form.
    /// </summary>
    public required string Policy { get; init; }

    /// <summary>
    /// True when the run aborted before sweeping anything.
    /// </summary>
    public bool Aborted { get; init; }

    /// <summary>
    /// A single human-readable sentence when <see cref="Aborted"/> is true,
    /// otherwise <see langword="null"/>. Not a structured reason code.
    /// </summary>
    public string? AbortReason { get; init; }

    /// <summary>
    /// Ids of snapshots deleted in this run — always empty when <see cref="Aborted"/>.
    /// </summary>
    public IReadOnlyList<string> SnapshotsDeleted { get; init; } = Array.Empty<string>();

    /// <summary>
    /// How many content-store objects were removed, summed across every snapshot
    /// deleted this run — <c>0</c> when <see cref="Aborted"/>.
    /// </summary>
    public int ObjectsDeleted { get; init; }

    /// <summary>
    /// Bytes reclaimed by the sweep. <c>0</c> when <see cref="Aborted"/>.
    /// </summary>
    public long ReclaimedBytes { get; init; }

    /// <summary>Snapshots still on disk for this job after the run.</summary>
    public int SurvivingSnapshotCount { get; init; }
}
