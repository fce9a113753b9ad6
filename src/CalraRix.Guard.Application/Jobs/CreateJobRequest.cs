/*
 * Carries what a new protection job needs: name, source root and archive root are required.
 * Retention defaults to KeepAll, with no exclusion patterns and no product hint.
 */
using CalraRix.Protection.Core.Jobs;

namespace CalraRix.Guard.Application.Jobs;

/// <summary>
/// What <see cref="JobService.CreateJob"/> needs to create a protection job.
/// </summary>
public sealed record CreateJobRequest
{
    public required string Name { get; init; }

    public required string SourceRootPath { get; init; }

    public required string ArchiveRootPath { get; init; }

    public RetentionPolicy Retention { get; init; } = RetentionPolicy.KeepAll;

    public IReadOnlyList<string> ExclusionPatterns { get; init; } = Array.Empty<string>();

    public string? ProductHint { get; init; }
}
