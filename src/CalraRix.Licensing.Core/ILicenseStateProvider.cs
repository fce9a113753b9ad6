using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Computes the effective license state (license + trial) and publishes
/// changes.
/// </summary>
public interface ILicenseStateProvider
{
    EffectiveLicenseState Current { get; }

    Task<EffectiveLicenseState> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The event is nullable, so raising code must allow for no subscribers. Handlers get the new
    /// state as the argument.
    /// </summary>
    event EventHandler<EffectiveLicenseState>? StateChanged;
}
