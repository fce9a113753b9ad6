/*
 * Immutable record describing an archive, with required identity and creator fields; engine
 * version and hash algorithm default to shared constants when not set.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record ArchiveDescriptor
{
    /// <summary>
    /// Format defaults to empty rather than null.
    /// </summary>
    public string Format { get; init; } = String.Empty;
    /// <summary>
    /// Nullable, so an unset version is distinct from zero.
    /// </summary>
    public int? ArchiveFormatVersion { get; init; }
    public required string ArchiveId { get; init; }
    public required string CreatedBy { get; init; }
    public required string CreatedByVersion { get; init; }
    public string EngineVersion { get; init; } = ProtectionEngine.Version;
    public string HashAlgorithm { get; init; } = ArchiveFormat.HashAlgorithm;
    public required DateTime CreatedUtc { get; init; }
    public string? MachineHint { get; init; }
}
