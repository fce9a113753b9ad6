namespace CalraRix.Protection.Core.Storage;

using System;

/// <summary>
/// Thrown when a durable write's post-write verification read-through finds on-disk bytes that do
/// not hash to the expected content hash. Indicates storage corruption (bad media, a truncated
/// write that the durable-rename path somehow missed, etc.) and is raised before any caller can
/// persist a reference or manifest pointing at the corrupt object.
/// </summary>
public sealed class ObjectWriteVerificationException : Exception
{
    /// <summary>
    /// Both hashes go into the message, so a logged failure shows the mismatch without the caught
    /// exception object.
    /// </summary>
    public ObjectWriteVerificationException(string expectedHash, string actualHash)
        : base($"A content object failed post-write verification (expected {expectedHash}, got {actualHash}).")
    {
        // Kept as properties as well, so callers can compare or report the hashes without parsing
        // the message.
        ExpectedHash = expectedHash;
        ActualHash = actualHash;
    }

    /// <summary>The content hash that was expected on disk.</summary>
    public string ExpectedHash { get; }

    /// <summary>The hash actually computed from the just-written bytes.</summary>
    public string ActualHash { get; }
}
