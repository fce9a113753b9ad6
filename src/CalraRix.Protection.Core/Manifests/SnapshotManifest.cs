using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Manifests;

/// <summary>
/// The complete, self-contained inventory of one snapshot (manifest.json). Every incremental
/// snapshot holds the full item list, deletions included as tombstones.
/// </summary>
public sealed record SnapshotManifest
{
    public required string SnapshotId { get; init; }
    public required string JobId { get; init; }
    public string? ParentSnapshotId { get; init; }
    public required DateTime CreatedUtc { get; init; }
    public string SourceRootDisplay { get; init; } = string.Empty;
    public string HashAlgorithm { get; init; } = ArchiveFormat.HashAlgorithm;
    public string EngineVersion { get; init; } = ProtectionEngine.Version;
    public int ManifestFormatVersion { get; init; } = ArchiveFormat.ManifestFormatVersion;
    public ManifestCounts Counts { get; init; } = new();
    public IReadOnlyList<ManifestItem> Items { get; init; } = [];
    public IReadOnlyList<ProtectionWarning> Warnings { get; init; } = [];
}

/// <summary>
/// One file or directory of a manifest. Size, time and hash are null for directories and
/// tombstones.
/// </summary>
public sealed record ManifestItem
{
    /// <summary>Forward-slash path relative to the source root.</summary>
    public required string Path { get; init; }
    public required ItemType Type { get; init; }
    public required ItemChangeState State { get; init; }
    public long? Size { get; init; }
    public DateTime? LastWriteUtc { get; init; }
    public string? Hash { get; init; }
    public IReadOnlyList<string>? Attributes { get; init; }
}

public sealed record ManifestCounts
{
    public int Added { get; init; }
    public int Modified { get; init; }
    public int Deleted { get; init; }
    public int Unchanged { get; init; }
    public int Skipped { get; init; }
    public long BytesAdded { get; init; }
}
