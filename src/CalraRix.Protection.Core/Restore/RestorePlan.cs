using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Restore;

/// <summary>
/// One live item of a snapshot as the browser lists it.
/// </summary>
public sealed record SnapshotEntry(string Path, ItemType Type, long Size, DateTime? LastWriteUtc, string? Hash);

/// <summary>
/// What a restore will write, decided before any byte is written: each selected file with its
/// content hash and final location inside <see cref="TargetFolder"/>.
/// </summary>
public sealed record RestorePlan
{
    public required string SnapshotId { get; init; }
    public required string TargetFolder { get; init; }
    public required CollisionPolicy CollisionPolicy { get; init; }
    public IReadOnlyList<RestorePlanItem> Items { get; init; } = [];

    /// <summary>Selected directories, as full destination paths, created even when empty.</summary>
    public IReadOnlyList<string> Directories { get; init; } = [];

    /// <summary>Selected files whose content object was already absent when the plan was built.</summary>
    public IReadOnlyList<string> MissingContent { get; init; } = [];
}

public sealed record RestorePlanItem
{
    public required string RelativePath { get; init; }
    public required string Hash { get; init; }
    public required string DestinationPath { get; init; }
}

public sealed record RestoreResult
{
    public required string RestoreId { get; init; }
    public required RestoreStatus Status { get; init; }
    public required string DestinationPath { get; init; }
    public int SelectedCount { get; init; }
    public int RestoredCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public IReadOnlyList<string> Collisions { get; init; } = [];
    public IReadOnlyList<string> MissingContent { get; init; } = [];
    public IReadOnlyList<string> CorruptContent { get; init; } = [];
}

public sealed record RestoreProgress
{
    public int FilesProcessed { get; init; }
    public int FilesTotal { get; init; }
    public string? CurrentPath { get; init; }
}

/// <summary>
/// A restore write would land outside its destination folder (a traversal in the snapshot, or a
/// link at the destination). Nothing is written there.
/// </summary>
public sealed class RestoreContainmentException : Exception
{
    /// <param name="detail">A file the refused write left behind, when it could not be removed.</param>
    public RestoreContainmentException(string path, string root, string? detail)
        : base($"Restoring to '{path}' would write outside the destination '{root}'; it was refused." +
               (detail is null ? string.Empty : $" A file was left at '{detail}'."))
    {
    }
}
