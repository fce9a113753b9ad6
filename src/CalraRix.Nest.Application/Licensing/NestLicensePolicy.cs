using CalraRix.Licensing.Core;

namespace CalraRix.Nest.Application.Licensing;

/// <summary>
/// Nest's concrete licensing constants — "Nest", entitlement major 1, supported schema
/// versions 1..1, the currently embedded public key, a 30-day trial, a 24h
/// clock-rollback tolerance, and the "Personal" edition.
/// </summary>
public sealed class NestLicensePolicy : ILicensePolicy
{
    public string ProductName => "Nest";
    public int CurrentLicenseEntitlementMajor => 1;
    public int MinSupportedLicenseSchemaVersion => 1;
    /// <summary>
    /// Min and max are both 1, so only schema version 1 is accepted.
    /// </summary>
    public int MaxSupportedLicenseSchemaVersion => 1;
    /// <summary>
    /// Resolves to the production key in every build configuration.
    /// </summary>
    public string PublicKeySpkiBase64 => NestLicenseSigningKeys.CurrentPublicKeySpkiBase64;
    public TimeSpan TrialDuration => TimeSpan.FromDays(30);
    public TimeSpan ClockRollbackTolerance => TimeSpan.FromHours(24);
    /// <summary>
    /// Ordinal comparison makes edition matching case-sensitive: "personal" does not match.
    /// </summary>
    public IReadOnlySet<string> SupportedEditions { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "Personal",
    };
}
