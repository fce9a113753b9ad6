namespace CalraRix.Nest.Application.Documents;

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
