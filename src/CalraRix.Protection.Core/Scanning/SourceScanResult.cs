namespace CalraRix.Protection.Core.Scanning;

/// <summary>
/// What one scan of a source root found.
/// </summary>
public sealed record SourceScanResult
{
    public IReadOnlyList<ScannedItem> Items { get; init; } = [];
    public IReadOnlyList<ProtectionWarning> Warnings { get; init; } = [];

    /// <summary>
    /// Relative paths ("" for the root itself) whose contents could not be read this scan; what
    /// lay beneath them is unknown rather than deleted.
    /// </summary>
    public IReadOnlyList<string> UnreadableDirectories { get; init; } = [];

    /// <summary>False when any directory or entry could not be read.</summary>
    public bool IsComplete { get; init; } = true;
}
