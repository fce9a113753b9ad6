namespace CalraRix.Nest.Application.Documents;

/// <summary>Why a chosen archive didn't match the Nest export format.</summary>
public enum NotANestArchiveReason
{
    /// <summary>The archive carries no manifest.json at all — not a Nest export.</summary>
    NoManifest,

    /// <summary>manifest.json was truncated or otherwise not valid JSON.</summary>
    UnreadableManifest,

    /// <summary>manifest.json parsed but was empty (not a JSON object).</summary>
    EmptyManifest,

    /// <summary>The manifest's "schema" didn't match a recognised Nest export schema.</summary>
    UnrecognisedSchema,

    /// <summary>The manifest declared more documents than this version will import in one
    /// go.</summary>
    TooManyDocuments,

    /// <summary>The zip itself is malformed/corrupt — not a distinct JSON problem.</summary>
    CorruptArchive,
}

/// <summary>
/// Thrown by the import path when a selected file doesn't look like a Nest export at
/// all — wrong/missing manifest schema — so the caller can offer a precise reason
/// rather than a blanket failure.
/// </summary>
public sealed class NotANestArchiveException : Exception
{
    /// <summary>
    /// Lets callers choose a message or action by category without parsing the message text.
    /// </summary>
    public NotANestArchiveReason Reason { get; }

    /// <summary>The schema value actually found, when there was one (UnrecognisedSchema only).</summary>
    public string? SchemaValue { get; }

    /// <summary>
    /// schemaValue is optional. The import path in this file always passes only a reason and a
    /// message.
    /// </summary>
    public NotANestArchiveException(
        NotANestArchiveReason reason,
        string message,
        string? schemaValue = null) : base(message)
    {
        Reason = reason;
        SchemaValue = schemaValue;
    }
}
