/*
 * Immutable record summarizing one restore run: the snapshot it came from, its destination,
 * collision policy, start and end times, status, per-item counts, and lists of entries that hit
 * collisions, missing content or corrupt content.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record RestoreLogEntry
{
    public required string RestoreId { get; init; }
    public required string SourceSnapshotId { get; init; }
    public required string DestinationPath { get; init; }
    public required string CollisionPolicy { get; init; }
    public required DateTime StartedUtc { get; init; }
    public required DateTime CompletedUtc { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Counts default to zero when not initialized, and nothing here checks that they add up to
    /// SelectedCount.
    /// </summary>
    public int SelectedCount { get; init; }
    public int RestoredCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Each list defaults to empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<string> Collisions { get; init; } = [];
    public IReadOnlyList<string> MissingContent { get; init; } = [];
    public IReadOnlyList<string> CorruptContent { get; init; } = [];
}
