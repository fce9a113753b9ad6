namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Thrown when the source file's extension/signature is not in the supported set.
/// </summary>
public sealed class UnsupportedFileTypeException : Exception
{
    /// <summary>
    /// The rejected extension, kept apart from the message for callers to use.
    /// </summary>
    public string Extension { get; }

    public UnsupportedFileTypeException(string extension, string message)
        : base(message)
    {
        Extension = extension;
    }
}
