using System;
using System.Collections.Generic;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Fixed parameters of the licensing system, supplied by the product side.
/// </summary>
public interface ILicensePolicy
{
    /// <summary>
    /// Product identifier that must appear in every valid license.
    /// </summary>
    string ProductName { get; }

    /// <summary>
    /// Major version of the product that this build understands.
    /// </summary>
    int CurrentLicenseEntitlementMajor { get; }

    /// <summary>
    /// Lowest schemaVersion this build can parse.
    /// </summary>
    int MinSupportedLicenseSchemaVersion { get; }

    /// <summary>
    /// Highest schemaVersion this build can parse.
    /// </summary>
    int MaxSupportedLicenseSchemaVersion { get; }

    /// <summary>
    /// Editions this build accepts.
    /// </summary>
    IReadOnlySet<string> SupportedEditions { get; }

    /// <summary>
    /// Public key in SPKI form, base64-encoded.
    /// </summary>
    string PublicKeySpkiBase64 { get; }

    /// <summary>
    /// Length of the trial.
    /// </summary>
    TimeSpan TrialDuration { get; }

    /// <summary>
    /// Clock shifts below this value are treated as benign system clock jitter.
    /// Shifts above this value are treated as potential rollback.
    /// </summary>
    TimeSpan ClockRollbackTolerance { get; }
}
