using CalraRix.Protection.Core.Verification;

namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// A persisted snapshot catalog entry — one row in the
/// <c>snapshots</c> table of the catalog, carrying
/// the data that nothing else holds: lineage (which
/// snapshot an incremental one is a delta against), when it was taken, and
/// its status. Everything goes through
/// <see cref="Storage.IArchiveCatalog.ListSnapshots"/> and
/// <see cref="Storage.IArchiveCatalog.UpsertSnapshot"/> — no
/// caller ever reads SQL.
///
/// No <c>CatalogKey</c> here: that column is a UTC-seconds-truncated
/// stand-in for "is this one afternoon's snapshot" that the removed verification
/// scheduler was reading, and nothing else ever consumed it. What took
/// yesterday's snapshot off the catalog is never "how many seconds thick is its
/// creation timestamp," it is the calendar day <see cref="CreatedUtc"/> names.
///
/// <see cref="IsRestorePoint"/> is a computed fact about <see cref="Status"/>,
/// not configuration: a failed or
/// catalog-dirty snapshot still records its manifest and
/// <c>backup_base_hash</c>, because the incremental planner and verification
/// need that lineage even when the snapshot is unusable as a restore point.
/// </summary>
public sealed record Snapshot
{
    /// <summary>
    /// Both ids must be set in the initializer. ParentSnapshotId holds only another snapshot's id,
    /// so walking the lineage means looking that snapshot up by id; there is no object reference to
    /// follow.
    /// </summary>
    public required string Id { get; init; }
    public required string JobId { get; init; }

    /// <summary>
    /// The snapshot this one was planned against — the one whose catalog
    /// file backed the <c>backup_base_hash</c> the incremental planner
    /// trusted. <see langword="null"/>
    /// for the first snapshot of a job (no prior snapshot exists yet) or one
    /// taken without a prior snapshot to plan against.
    /// </summary>
    public string? ParentSnapshotId { get; init; }

    /// <summary>
    /// Creation timestamp (UTC). The calendar day nightly policy compares
    /// against "yesterday" is this value's <see cref="DateTime.Date"/> — nothing
    /// adds a separate, coarser bucket key on top of it.
    /// </summary>
    public required DateTime CreatedUtc { get; init; }

    /// <summary>
    /// IsRestorePoint is computed from this value on every read. A copy made with a `with`
    /// expression that changes Status also changes that answer. Every status other than Committed,
    /// including any value added to the enum later, is never a restore point.
    /// </summary>
    public required SnapshotStatus Status { get; init; }

    /// <summary>
    /// Aggregate counts for this snapshot: which bucket went to the store
    /// (added/modified/deleted), which already had it (unchanged), and what
    /// the writer actually added in bytes (<see cref="ChangeSummary.BytesAdded"/>).
    /// <see cref="ChangeSummary.Empty"/> for a snapshot that never got to count
    /// anything.
    /// </summary>
    public ChangeSummary Summary { get; init; } = ChangeSummary.Empty;

    /// <summary>
    /// Whether this snapshot may serve as a restore point: true only
    /// for a committed snapshot. A failed or catalog-dirty snapshot keeps its
    /// manifest and lineage (so the incremental planner can still use it as a
    /// base and verification can still account for its objects) but is never
    /// offered to restore.
    /// </summary>
    public bool IsRestorePoint => Status == SnapshotStatus.Committed;

    /// <summary>
    /// The immutable verification outcome kept beside the catalog
    /// row's mutable status. <see cref="VerificationOutcome.NotVerified"/>
    /// until a verifier has run for this snapshot.
    /// </summary>
    public VerificationOutcome Verification { get; init; } = VerificationOutcome.NotVerified;

    /// <summary>
    /// The manifest format version of the snapshot's persisted payload —
    /// <c>1</c> by default. A column rather than something read back out of the
    /// manifest text, so a catalog or lineage query never has to decode the
    /// payload to answer "what version is this".
    /// </summary>
    public int ManifestFormatVersion { get; init; } = ArchiveFormat.ManifestFormatVersion;
}
