namespace CalraRix.Nest.Domain.Documents;

/// <summary>Outcome of embedded-text extraction for a document.</summary>
public enum TextExtractionStatus
{
    /// <summary>Text was extracted.</summary>
    Complete,

    /// <summary>The extractor ran but found no text.</summary>
    NoText,

    Failed,

    /// <summary>The extractor does not handle this MIME type; the next extractor may.</summary>
    Deferred,

    /// <summary>No extractor for this format runs on this platform.</summary>
    UnsupportedPlatform,
}

/// <summary>Where a document stands with OCR.</summary>
public enum OcrStatus
{
    /// <summary>Embedded text was extracted, so OCR is not needed.</summary>
    NotRequired,
    Pending,
    Succeeded,

    /// <summary>Text was recognised but with a mean confidence below the threshold.</summary>
    LowConfidence,
    Failed,
    Cancelled,

    /// <summary>The file kind can't be OCR'd.</summary>
    NotSupported,
    UnsupportedPlatform,
}
