namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// The extracted text, truncation flag, engine name, and extraction timestamp that a library
/// archive wrote alongside an exported file, to be handed back verbatim when that same file
/// is imported into a Library whose own copy of it has no extracted text yet.
/// Carried as a full unit rather than as independent fields.
/// </summary>
public sealed record RestorableExtractedText(
    string Text,
    bool WasTruncated,
    string EngineName,
    DateTimeOffset ExtractedAtUtc);
