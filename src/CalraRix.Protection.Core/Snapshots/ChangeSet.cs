namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// Aggregate counts for one <see cref="ChangeSet"/> — the numbers the
/// completion summary and the CLI report reach for without recounting the
/// bucket lists themselves.
/// </summary>
public sealed record ChangeSummary
{
    /// <summary>
    /// Each count is set on its own and defaults to zero. Skipped has no matching bucket list on
    /// ChangeSet, and Unchanged and Skipped stay out of TotalChanged: 3 added, 2 modified, 1
    /// deleted and 10 unchanged give a TotalChanged of 6.
    /// </summary>
    public int Added { get; init; }
    public int Modified { get; init; }
    public int Deleted { get; init; }
    public int Unchanged { get; init; }
    public int Skipped { get; init; }

    /// <summary>
    /// Bytes that were not in the store while the snapshot was written.
    /// <see langword="0"/> for a snapshot whose every referenced object was
    /// already stored (e.g. an incremental one with no new content).
    /// </summary>
    public long BytesAdded { get; init; }

    /// <summary>
    /// Everything that reached the index with a change to record. Unchanged
    /// and skipped entries count separately by definition.
    /// </summary>
    public int TotalChanged => Added + Modified + Deleted;

    /// <summary>
    /// A summary with every count at zero.
    /// </summary>
    public static ChangeSummary Empty { get; } = new ChangeSummary();
}

/// <summary>
/// What the change planner decided about an incremental snapshot: four buckets
/// of exactly the indexed inventory, the warnings the scan already found, and
/// the summary counts. This is computed <em>without reading source bytes</em>
/// — it is decided from hashes and the fast source signature alone, and
/// every source byte is read exactly once, while writing the new objects
/// That read-once rule is what keeps the planner safe against a
/// file changing between this step and the writer's reads: the writer
/// re-derives its own decision from the same signature, never from this plan.
///
/// A <see cref="ChangeSet"/> is an immutable value. Both manifests it was
/// planned against must remain alive for the duration of the write; copying an
/// item here would double a large job's peak memory for nothing.
/// </summary>
public sealed record ChangeSet
{
    /// <summary>
    /// Each bucket defaults to an empty list, never null. Record equality compares these lists by
    /// reference, so two change-sets whose buckets hold equal items in separate list instances are
    /// not equal.
    /// </summary>
    public IReadOnlyList<SnapshotItem> Added { get; init; } = [];
    public IReadOnlyList<SnapshotItem> Modified { get; init; } = [];
    public IReadOnlyList<SnapshotItem> Deleted { get; init; } = [];
    public IReadOnlyList<SnapshotItem> Unchanged { get; init; } = [];

    /// <summary>
    /// The scan's warnings, passed through unedited: a selection that does not
    /// exist, a path that cannot be read, a policy the scanner cannot enforce.
    /// A change-set without its warnings is a change-set nobody can report.
    /// </summary>
    public IReadOnlyList<ProtectionWarning> Warnings { get; init; } = [];

    /// <summary>
    /// Required, and never computed from the buckets above. Whoever builds the set must pass counts
    /// that match the bucket lengths, because nothing here checks them.
    /// </summary>
    public required ChangeSummary Summary { get; init; }

    /// <summary>
    /// The planner read every selected path cleanly. Always
    /// <see langword="true"/> today because the scan already merges the
    /// indexed inventory, and that inventory carries deleted paths too — so
    /// nothing has to be inferred from a path that is neither on disk nor in
    /// the index. It stops being true when a limited (smart/opportunistic)
    /// backup scan lands, and until then it lets the nightly policy
    /// trust "incomplete" to mean an interrupted scan, never
    /// "this job backs up a subset by design".
    /// </summary>
    public bool IsSourceComplete { get; init; } = true;
}
