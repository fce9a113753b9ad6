/*
 * Immutable record holding a job's settings: identity, source and archive root paths, retention
 * choice, exclusion patterns, an optional product hint and its UTC creation time.
 */
using CalraRix.Protection.Core.Jobs;

namespace CalraRix.Protection.Core.Storage;

public sealed record JobDescriptor
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string SourceRootPath { get; init; }
    public required string ArchiveRootPath { get; init; }
    public RetentionKind RetentionKind { get; init; }
    /// <summary>
    /// Both retention values are nullable and may be left unset; the record itself does not tie
    /// either one to RetentionKind.
    /// </summary>
    public int? RetentionCount { get; init; }
    public int? RetentionDays { get; init; }
    /// <summary>
    /// Defaults to an empty list when not initialized.
    /// </summary>
    public IReadOnlyList<string> ExclusionPatterns { get; init; } = [];
    public string? ProductHint { get; init; }
    public required DateTime CreatedUtc { get; init; }
}
