namespace CalraRix.Protection.Core.FileSystem;

/// <summary>
/// The entries of one directory, or the issue that kept it from being listed.
/// </summary>
public sealed record DirectoryListing
{
    /// <summary>
    /// Empty when the directory could not be listed.
    /// </summary>
    public IReadOnlyList<FileSystemEntry> Entries { get; init; } = Array.Empty<FileSystemEntry>();
    public ScanIssue? Issue { get; init; }
    public string? IssueDetail { get; init; }
}

/// <summary>
/// Size and last write time of a source file at one moment. Positional record, so two
/// observations are equal when both values match.
/// </summary>
public sealed record SourceFileState(long Size, DateTime LastWriteUtc);

/// <summary>
/// An opened source file, or the issue that kept it from being opened (Stream is then null).
/// </summary>
public sealed record SourceOpenResult(Stream? Stream, ScanIssue? Issue, string? Detail);
