namespace CalraRix.Nest.Domain.Documents;

/// <summary>
/// One document row of the library: where the managed copy lives, what kind of file it is and how
/// far text extraction and OCR have got.
/// </summary>
public sealed record DocumentRecord(
    DocumentId Id,
    DocumentMetadata Metadata,
    string OriginalFileName,
    string StoredRelativePath,
    string ContentHash,
    FileKind FileKind,
    string MimeType,
    long FileSizeBytes,
    DateTimeOffset ImportedAtUtc,
    ImportStatus ImportStatus,
    TextExtractionStatus TextExtractionStatus,
    OcrStatus OcrStatus,
    bool HasExtractableText,
    bool IsArchived)
{
    /// <summary>Set by the user when editing metadata; false for a fresh import.</summary>
    public bool NeedsReview { get; init; }
}

/// <summary>User-editable description of a document.</summary>
public sealed record DocumentMetadata(
    string Title,
    DateOnly? DocumentDate,
    string? Source,
    DocumentCategory Category,
    IReadOnlyList<Tag> Tags,
    string? Language = null,
    string? Notes = null);

public sealed record Tag(string Name);

/// <summary>Where a document stands in the import pipeline.</summary>
public enum ImportStatus
{
    Finalized,
}
