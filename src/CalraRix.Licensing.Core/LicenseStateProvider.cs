/*
 * Resolves the effective licensing state: a stored license payload wins outright, otherwise the
 * trial is evaluated and combined with any stored failure. Each refresh replaces the cached state
 * and raises StateChanged, and before the first refresh Current reports an expired trial.
 */
using Microsoft.Extensions.Logging;

namespace CalraRix.Licensing.Core;

/// <summary>Provides the effective licensing state (license then trial fallback).</summary>
public sealed class LicenseStateProvider : ILicenseStateProvider
{
    private readonly ILicenseStore _licenseStore;
    private readonly ITrialService _trialService;
    private EffectiveLicenseState _current;

    public EffectiveLicenseState Current => _current;

    public event EventHandler<EffectiveLicenseState>? StateChanged;

    public LicenseStateProvider(ILicenseStore licenseStore, ITrialService trialService)
    {
        _licenseStore = licenseStore ?? throw new ArgumentNullException(nameof(licenseStore));
        _trialService = trialService ?? throw new ArgumentNullException(nameof(trialService));
        _current = new EffectiveLicenseState(LicenseStatus.TrialExpired, null, null, null, null);
    }

    public async Task<EffectiveLicenseState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _licenseStore.LoadAsync(cancellationToken).ConfigureAwait(false);

        // A present payload ends the check, so the trial service is not consulted.
        if (stored.Payload is not null)
        {
            var next = new EffectiveLicenseState(
                LicenseStatus.Licensed, stored.Payload, null, null, null);
            return Apply(next);
        }

        var trial = await _trialService.EvaluateAsync(cancellationToken).ConfigureAwait(false);
        // A stored failure overrides the trial status only when the trial is not active. Failure
        // plus active trial stays TrialActive, while failure plus expired trial becomes
        // InvalidLicensePresent.
        var status = (stored.Failure is not null && trial.Status != LicenseStatus.TrialActive)
            ? LicenseStatus.InvalidLicensePresent
            : trial.Status;

        var nextTrial = new EffectiveLicenseState(
            status, null, trial.State, trial.ExpiresUtc, stored.Failure);
        return Apply(nextTrial);
    }

    private EffectiveLicenseState Apply(EffectiveLicenseState next)
    {
        // The field is assigned before the event fires, so handlers that read Current see the new
        // state.
        _current = next;
        StateChanged?.Invoke(this, next);
        return next;
    }
}
