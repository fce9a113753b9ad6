namespace CalraRix.Licensing.Core;

/// <summary>
/// Effective license state of the application.
/// </summary>
public enum LicenseStatus
{
    Licensed = 0,
    TrialActive = 1,
    TrialExpired = 2,
    TrialTimeInconsistent = 3,
    InvalidLicensePresent = 4,
}

public static class LicenseStatusExtensions
{
    /// <summary>
    /// True when the state allows unrestricted use: a valid license or an active trial.
    /// </summary>
    public static bool GrantsFullAccess(this LicenseStatus status)
    {
        // Every other state, including TrialTimeInconsistent and InvalidLicensePresent, denies
        // full access.
        return status is LicenseStatus.Licensed or LicenseStatus.TrialActive;
    }
}
