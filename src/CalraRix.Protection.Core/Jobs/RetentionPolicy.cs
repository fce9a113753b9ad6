namespace CalraRix.Protection.Core.Jobs;

/// <summary>
/// An explicit override of the destination-retention default for one protection job.
/// </summary>
/// <remarks>
/// Data-bearing only: it carries an integer count (keep last N) or an integer age in days
/// (delete older than N days) and a declared meaning — nothing here reads the clock.
/// </remarks>
public sealed record RetentionPolicy
{
    /// <summary>Keep every snapshot; prune nothing (the default).</summary>
    public static RetentionPolicy KeepAll { get; } = new() { Kind = RetentionKind.KeepAll };

    public required RetentionKind Kind { get; init; }

    /// <summary>How many snapshots to keep (<see cref="RetentionKind.KeepLastN"/>). Must be at least 1.</summary>
    public int? KeepCount { get; init; }

    /// <summary>Delete snapshots older than this many days (<see cref="RetentionKind.DeleteOlderThanDays"/>). Must be at least 1.</summary>
    public int? MaxAgeDays { get; init; }

    /// <summary>
    /// An explicit keep-last override: retains the newest <paramref name="count"/> destination
    /// snapshots. <paramref name="count"/> must be at least 1.
    /// </summary>
    public static RetentionPolicy KeepLast(int count) =>
        new() { Kind = RetentionKind.KeepLastN, KeepCount = count };

    /// <summary>
    /// An explicit delete-older-than-N-days override. This record only carries the integer.
    /// <paramref name="days"/> must be at least 1.
    /// </summary>
    public static RetentionPolicy OlderThanDays(int days) =>
        new() { Kind = RetentionKind.DeleteOlderThanDays, MaxAgeDays = days };

    /// <summary>
    /// Lists every problem, empty when valid. Never throws. Only the kind's own integer
    /// fields are checked.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Collects every problem rather than stopping at the first: KeepLastN with count 0 and an
        // age set yields two entries.
        var problems = new List<string>();
        switch (Kind)
        {
            case RetentionKind.KeepAll:
                // Any value counts as set, so KeepCount = 0 still fails here.
                if (KeepCount.HasValue || MaxAgeDays.HasValue)
                {
                    problems.Add("Keep-all retention must not set a count or age.");
                }

                break;
            case RetentionKind.KeepLastN:
                // Rejects a missing count as well as zero or negative ones; KeepLast(0) builds
                // without error and only fails here.
                if (KeepCount is null or < 1)
                {
                    problems.Add("Keep-last-N retention requires a count of at least 1.");
                }

                if (MaxAgeDays.HasValue)
                {
                    problems.Add("Keep-last-N retention must not set an age.");
                }

                break;
            case RetentionKind.DeleteOlderThanDays:
                if (MaxAgeDays is null or < 1)
                {
                    problems.Add("Delete-older-than retention requires an age of at least 1 day.");
                }

                if (KeepCount.HasValue)
                {
                    problems.Add("Delete-older-than retention must not set a count.");
                }

                break;
            // Reached by out-of-range integers cast to RetentionKind.
            default:
                problems.Add($"Unknown retention kind '{Kind}'.");
                break;
        }

        return problems;
    }

    /// <summary>
    /// Runs the full validation on every read; the result is not cached.
    /// </summary>
    public bool IsValid => Validate().Count == 0;
}
