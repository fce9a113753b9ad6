/*
 * Record of a snapshot's state, its snapshot and job IDs and creation time; all required.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record SnapshotStatusFile
{
    public required string State { get; init; }
    public required string SnapshotId { get; init; }
    public required string JobId { get; init; }
    public required DateTime CreatedUtc { get; init; }
}
