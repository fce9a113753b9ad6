/*
 * Record of a snapshot's changes: required counts, plus added, modified and deleted path lists and
 * warnings.
 */
using CalraRix.Protection.Core.Manifests;

namespace CalraRix.Protection.Core.Storage;

public sealed record SnapshotChangesFile
{
    public required ManifestCounts Counts { get; init; }
    /// <summary>
    /// These lists default to empty arrays, so unset ones read as empty, not null.
    /// </summary>
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Modified { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Deleted { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ProtectionWarning> Warnings { get; init; } = Array.Empty<ProtectionWarning>();
}
