namespace CalraRix.Protection.Core.FileSystem;

/// <summary>
/// Metadata for one file-system object during a snapshot scan.
/// </summary>
public sealed record FileSystemEntry
{
    public required string FullPath { get; init; }
    public required string Name { get; init; }
    public required bool IsDirectory { get; init; }
    public bool IsReparsePoint { get; init; }
    public long Size { get; init; }
    public DateTime LastWriteUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null when unset.
    /// </summary>
    public IReadOnlyList<string> Attributes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// If this entry could not be read but its path was still discovered, the problem is
    /// captured here.
    /// </summary>
    public ScanIssue? Issue { get; init; }
    /// <summary>
    /// Free text beside Issue; nothing here requires Issue to be set when this is.
    /// </summary>
    public string? IssueDetail { get; init; }
}
