namespace CalraRix.Licensing.Core;

/// <summary>
/// A license as it was loaded, prior to verification: the decoded payload
/// (when available) and any failure already observed at load time.
/// </summary>
public sealed record StoredLicense(
    LicensePayload? Payload,
    LicenseValidationFailure? Failure,
    /// <summary>
    /// The original license text, kept verbatim.
    /// </summary>
    string? RawToken)
{
    /// <summary>
    /// A stored license with no payload, no failure and no raw token.
    /// </summary>
    public static readonly StoredLicense None = new(null, null, null);
}
