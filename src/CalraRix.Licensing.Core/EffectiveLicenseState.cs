namespace CalraRix.Licensing.Core;

/// <summary>
/// The access flags depend only on Status. The payload, trial and failure fields are carried
/// alongside and never consulted by them.
/// </summary>
public sealed record EffectiveLicenseState(
    LicenseStatus Status,
    LicensePayload? License,
    TrialState? Trial,
    DateTimeOffset? TrialExpiresUtc,
    LicenseValidationFailure? ValidationFailure)
{
    public bool IsLicensed => Status == LicenseStatus.Licensed;

    public bool IsTrialActive => Status == LicenseStatus.TrialActive;

    public bool GrantsFullAccess => Status.GrantsFullAccess();

    /// <summary>
    /// Time remaining on the trial relative to <paramref name="nowUtc"/>, or
    /// <c>null</c> if there is no active trial window to count.
    /// </summary>
    public TimeSpan? TrialTimeRemaining(DateTimeOffset nowUtc)
        => TrialExpiresUtc is { } expires && Status == LicenseStatus.TrialActive
            ? expires - nowUtc
            : null;
}
