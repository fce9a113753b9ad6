namespace CalraRix.Licensing.Core;

/// <summary>
/// The outcome of evaluating the trial clock alone, in isolation from any license
/// state.
/// </summary>
public sealed record TrialEvaluation(LicenseStatus Status, TrialState State, DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// ExpiresUtc is always present, even when the trial is not active.
    /// </summary>
    public bool IsActive => Status == LicenseStatus.TrialActive;
}
