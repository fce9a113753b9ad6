namespace CalraRix.Licensing.Core;

/// <summary>Detailed reason for a licence validation failure.</summary>
public sealed record LicenseValidationFailure(
    LicenseValidationFailureReason Reason,
    string Detail,
    string? LicenseId = null);

/// <summary>Outcome of validating a licence.</summary>
public sealed record LicenseValidationResult(
    bool IsValid,
    LicensePayload? Payload,
    LicenseValidationFailure? Failure)
{
    /// <summary>
    /// Keeps IsValid, Payload and Failure consistent: a success always has a payload and no
    /// failure.
    /// </summary>
    public static LicenseValidationResult Success(LicensePayload payload)
        => new(true, payload, null);

    /// <summary>
    /// A failure never carries a payload.
    /// </summary>
    public static LicenseValidationResult Fail(LicenseValidationFailureReason reason, string detail, string? licenseId = null)
        => new(false, null, new LicenseValidationFailure(reason, detail, licenseId));
}

/// <summary>Trial start and last-seen timestamps.</summary>
public sealed record TrialState(DateTimeOffset TrialStartedUtc, DateTimeOffset LastSeenUtc);
