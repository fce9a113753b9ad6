/*
 * Writes license outcomes to an ILogger. An import result becomes one information or warning line.
 * The startup state can give a warning for a stored license's validation failure, followed by a
 * status line. Both paths use one failure formatter, which adds the license id when the failure
 * carries one.
 */
using Microsoft.Extensions.Logging;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Logging helpers for license import results and the startup license state.
/// </summary>
public static class LicenseDiagnostics
{
    public static void LogImportResult(ILogger logger, ImportLicenseResult result)
    {
        // The null-forgiving operators assume an accepted result carries a payload and a rejected
        // one carries a failure.
        if (result.IsAccepted)
        {
            logger.LogInformation("License import succeeded (licenseId {LicenseId}).", result.Payload!.LicenseId);
            return;
        }

        LogValidationFailure(logger, "License import rejected", result.Failure!);
    }

    public static void LogStartupState(ILogger logger, EffectiveLicenseState state)
    {
        if (state.ValidationFailure is { } f)
        {
            LogValidationFailure(logger, "Stored license failed validation", f);
        }

        // Only Licensed and TrialTimeInconsistent produce a line here; any other status logs
        // nothing beyond the failure warning above.
        switch (state.Status)
        {
            case LicenseStatus.Licensed:
                logger.LogInformation("License active (licenseId {LicenseId}).", state.License!.LicenseId);
                break;
            case LicenseStatus.TrialTimeInconsistent:
                logger.LogWarning("Trial clock inconsistency detected (possible clock rollback).");
                break;
        }
    }

    private static void LogValidationFailure(ILogger logger, string prefix, LicenseValidationFailure failure)
    {
        if (failure.LicenseId is { } lid)
        {
            logger.LogWarning("{Prefix}: {Reason} (licenseId {LicenseId}).",
                prefix,
                failure.Reason,
                lid);
            return;
        }

        logger.LogWarning("{Prefix}: {Reason}.", prefix, failure.Reason);
    }
}
