using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Jobs;

/// <summary>
/// A <see cref="ProtectionJob"/> declares one source/destination protection task: which
/// folder to copy from, which destination tree to copy into, how snapshots within that
/// destination are retained, which paths are excluded, and when the last run produced what.
/// The job record holds no snapshot rows and performs no IO.
/// </summary>
public sealed record ProtectionJob
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// The full path of the folder to copy from.
    /// </summary>
    public required string SourceRootPath { get; init; }

    /// <summary>
    /// The full path of the destination tree.
    /// </summary>
    public required string ArchiveRootPath { get; init; }

    /// <summary>
    /// Defaults to the shared KeepAll instance, so a job that sets no policy prunes nothing.
    /// </summary>
    public RetentionPolicy Retention { get; init; } = RetentionPolicy.KeepAll;
    /// <summary>
    /// Defaults to an empty array, so an unset job has no exclusions rather than a null list.
    /// </summary>
    public IReadOnlyList<ExclusionRule> Exclusions { get; init; } = Array.Empty<ExclusionRule>();

    /// <summary>
    /// When the job was created. Informational display data.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// When the last snapshot of this job was taken. Informational only.
    /// </summary>
    public DateTime? LastSnapshotUtc { get; init; }

    /// <summary>
    /// Nullable like LastSnapshotUtc; nothing here keeps the two set or cleared together.
    /// </summary>
    public SnapshotStatus? LastStatus { get; init; }

    /// <summary>
    /// An optional, advisory product/source identity. A descriptive label only.
    /// </summary>
    public string? ProductHint { get; init; }
}
