namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Thrown when a single archive entry's actual decompressed size exceeds the configured
/// per-entry cap -- i.e. a decompression-bomb defense tripped.
/// </summary>
public sealed class ArchiveEntryTooLargeException : Exception
{
    public long LimitBytes { get; }

    public ArchiveEntryTooLargeException(long limitBytes)
        : base($"An archive entry exceeded the maximum allowed size of {limitBytes} bytes.")
    {
        // Exposed so callers can report the limit without parsing the message.
        LimitBytes = limitBytes;
    }
}
