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
/// Mudança do item entre o snapshot anterior (baseline) e o corrente (§11.8). No MVP
/// todo incremental grava o manifesto completo; estes estados alimentam o detalhe da UI,
/// nunca omitem o manifesto nem escondem buraco de cobertura.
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
