namespace CalraRix.Protection.Core.Snapshots;

public enum ItemType
{
    File,
    Directory,
}

public enum SnapshotStatus
{
    Planned,
    Running,
    Committed,
    Failed,
    Cancelled,
    /// <summary>
    /// This is a separate state from Failed: a snapshot whose stored data no longer checks out, as
    /// opposed to a run that did not finish.
    /// </summary>
    Corrupted,
}

/// <summary>
/// Change of an item between the previous snapshot (baseline) and the current one. Every
/// incremental writes the full manifest; these states feed the UI detail and never omit
/// the manifest or hide a gap in coverage.
/// </summary>
public enum ItemChangeState
{
    Added,
    Modified,
    Unchanged,
    /// <summary>
    /// The item was in the baseline but is missing from the current scan.
    /// </summary>
    Deleted,
}
