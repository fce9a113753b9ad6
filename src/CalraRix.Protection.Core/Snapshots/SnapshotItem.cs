using CalraRix.Protection.Core.Manifests;

namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// Describes one filesystem object recorded in a snapshot.
/// </summary>
public sealed record SnapshotItem
{
    /// <summary>
    /// Relative path within the protected source.
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// Filesystem object type.
    /// </summary>
    public required ItemType Type { get; init; }

    /// <summary>
    /// Change state relative to the prior snapshot.
    /// </summary>
    public required ItemChangeState ChangeState { get; init; }

    /// <summary>
    /// Size in bytes.
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Last write time in UTC.
    /// </summary>
    public DateTime LastWriteUtc { get; init; }

    /// <summary>
    /// Cryptographic hash hex string.
    /// Null when hashing was not performed due to policy.
    /// </summary>
    public string? Hash { get; init; }

    /// <summary>
    /// Filesystem attributes.
    /// </summary>
    public IReadOnlyList<string> Attributes { get; init; } = [];

    /// <summary>
    /// Corresponding item from the previous snapshot.
    /// Null for Added items and directories.
    /// </summary>
    public ManifestItem? PreviousVersion { get; init; }

    /// <summary>
    /// True when this item was carried forward unchanged from
    /// the previous committed snapshot rather than being re-copied.
    /// </summary>
    public bool IsCarriedForward { get; init; }
}
