/*
 * Immutable summary of one snapshot verification, holding when and at what level it ran, its
 * outcome, counts for each kind of problem, and text details.
 */
namespace CalraRix.Protection.Core.Verification;

public sealed record VerificationResult
{
    public required string SnapshotId { get; init; }
    public required DateTime CheckedUtc { get; init; }
    public required VerificationLevel Level { get; init; }
    public required VerificationOutcome Outcome { get; init; }
    /// <summary>
    /// These counts are optional and read zero when omitted.
    /// </summary>
    public int CheckedItemCount { get; init; }
    public int MissingContentCount { get; init; }
    public int HashMismatchCount { get; init; }
    public int UnreadableContentCount { get; init; }
    /// <summary>
    /// Starts as an empty list when not set.
    /// </summary>
    public IReadOnlyList<string> Details { get; init; } = [];
}
