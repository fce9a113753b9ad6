namespace CalraRix.Licensing.Core;

/// <summary>
/// Why a license token is not acceptable. Distinct from trial rollback
/// failures so the UI can show different messages.
/// </summary>
public enum LicenseValidationFailureReason
{
    /// <summary>
    /// Token cannot be parsed.
    /// </summary>
    Malformed,

    /// <summary>
    /// Signature does not verify against the public key.
    /// </summary>
    SignatureInvalid,

    /// <summary>
    /// Schema version is outside the range this build supports.
    /// </summary>
    UnsupportedSchemaVersion,

    /// <summary>
    /// Product name does not match policy.
    /// </summary>
    WrongProduct,

    /// <summary>
    /// Entitlement major does not match policy.
    /// </summary>
    WrongMajorVersion,

    /// <summary>
    /// Edition is not in the supported set.
    /// </summary>
    UnsupportedEdition,

    /// <summary>
    /// A required payload field was missing.
    /// </summary>
    MissingRequiredField,
}
