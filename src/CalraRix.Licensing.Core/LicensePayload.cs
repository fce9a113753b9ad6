namespace CalraRix.Licensing.Core;

/// <summary>
/// The contents of a license key: who it was issued to, for which product, which edition,
/// and which major version it covers.
/// </summary>
public sealed record LicensePayload(
    /// <summary>
    /// The format revision of the license payload.
    /// </summary>
    int LicenseSchemaVersion,
    string Product,
    string Edition,
    int MajorVersion,
    string? LicenseKind,
    string LicenseId,
    DateTimeOffset IssuedUtc,
    string LicensedTo,
    string? Email);
