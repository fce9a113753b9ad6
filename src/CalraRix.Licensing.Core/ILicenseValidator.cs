namespace CalraRix.Licensing.Core;

/// <summary>
/// Validates a license token.
/// </summary>
public interface ILicenseValidator
{
    /// <summary>
    /// Synchronous, unlike the store and trial calls. The outcome comes back as a
    /// LicenseValidationResult.
    /// </summary>
    LicenseValidationResult Validate(string licenseToken);
}
