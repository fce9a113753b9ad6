using CalraRix.Licensing.Core;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// Guard's <see cref="ILicensePolicy"/>: the 30-day evaluation window, the
/// editions Guard recognizes, and which license schema versions it accepts.
/// </summary>
public sealed class GuardLicensePolicy : ILicensePolicy
{
    public string ProductName => "Guard";

    public int CurrentLicenseEntitlementMajor => 1;

    /// <summary>
    /// Minimum and maximum are equal, so only schema version 1 is accepted.
    /// </summary>
    public int MinSupportedLicenseSchemaVersion => 1;

    public int MaxSupportedLicenseSchemaVersion => 1;

    public string PublicKeySpkiBase64 => GuardLicenseSigningKeys.CurrentPublicKeySpkiBase64;

    /// <summary>
    /// Length of the evaluation window counted from the start of the trial.
    /// </summary>
    public TimeSpan TrialDuration => TimeSpan.FromDays(30);

    /// <summary>
    /// How far the clock may move backwards before it counts as a rollback.
    /// </summary>
    public TimeSpan ClockRollbackTolerance => TimeSpan.FromHours(24);

    /// <remarks>Guard accepts exactly one license edition, "Personal".</remarks>
    public IReadOnlySet<string> SupportedEditions { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "Personal" };
}
