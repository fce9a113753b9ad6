namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Reason codes for .nest archive import preflight failures, so the UI can surface a precise,
/// localised message and diagnostics can filter archive-format failures.
/// </summary>
public enum NotANestArchiveReason
{
    /// <summary>
    /// No manifest entry was found in the archive.
    /// </summary>
    NoManifest,
    UnreadableManifest,
    EmptyManifest,
    UnrecognisedSchema,
    UnsupportedSchemaVersion,
    /// <summary>
    /// The manifest lists more documents than import accepts.
    /// </summary>
    TooManyDocuments,
    /// <summary>
    /// The file could not be read as an archive at all, before any manifest check.
    /// </summary>
    CorruptArchive
}
