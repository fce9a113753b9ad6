/*
 * Reports the outcome of a license import: the payload and resulting state when it succeeds, or
 * the validation failure when it does not.
 */
namespace CalraRix.Licensing.Core;

public sealed record ImportLicenseResult(
    bool IsAccepted,
    LicensePayload? Payload,
    EffectiveLicenseState? NewState,
    LicenseValidationFailure? Failure)
{
    public static ImportLicenseResult Accepted(LicensePayload payload, EffectiveLicenseState state)
        => new(IsAccepted: true, payload, state, Failure: null);

    /// <summary>
    /// Payload and NewState are null here, so check IsAccepted before reading them.
    /// </summary>
    public static ImportLicenseResult Rejected(LicenseValidationFailure failure)
        => new(IsAccepted: false, Payload: null, NewState: null, failure);
}
