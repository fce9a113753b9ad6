using CalraRix.Licensing.Core;
using CalraRix.Nest.Application.Localization;

namespace CalraRix.Nest.Application.Licensing;

/// <summary>
/// Presentation-model for the license/trial UI. Works only on the already-loaded license state
/// and the persisted "dismissed" flag.
/// </summary>
public sealed class LicenseBannerPresenter
{
    /// <summary>Key of the persisted "dismissed" flag in the app state store.</summary>
    public const string TrialBannerDismissedKey = "ui.trialBannerDismissed";

    private readonly ILicenseStateProvider _stateProvider;
    private readonly IClock _clock;
    private readonly IAppStateStore _appState;
    private readonly IUiStrings _strings;
    private bool _dismissed;

    public LicenseBannerPresenter(
        ILicenseStateProvider stateProvider,
        IClock clock,
        IAppStateStore appState,
        IUiStrings strings)
    {
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _appState = appState ?? throw new ArgumentNullException(nameof(appState));
        _strings = strings ?? throw new ArgumentNullException(nameof(strings));
    }

    /// <summary>Load the persisted dismissed flag at startup.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _appState.GetAsync(TrialBannerDismissedKey, cancellationToken).ConfigureAwait(false);
        // Only "true", in any case, counts as dismissed; a missing or other value leaves the
        // banner showable.
        _dismissed = string.Equals(stored, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True iff the user has clicked "X" on the trial banner at least once (persisted).</summary>
    public bool TrialBannerDismissed => _dismissed;

    /// <summary>Mark the trial banner dismissed: subsequent trial state still shows the footer chip
    /// (non-dismissible), the banner stays hidden.</summary>
    public async Task DismissAsync(CancellationToken cancellationToken = default)
    {
        // Repeat dismissals return here and never write the store again.
        if (_dismissed)
        {
            return;
        }

        // Set before awaiting the store so the banner hides at once; if SetAsync throws, it stays
        // hidden for this run but is not persisted.
        _dismissed = true;
        await _appState
            .SetAsync(TrialBannerDismissedKey, "true", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Re-read from the provider on every access, so each property reflects the current state.
    /// </summary>
    private EffectiveLicenseState State => _stateProvider.Current;

    public bool IsLicensed => State.IsLicensed;

    public bool IsTrialActive => State.IsTrialActive;

    public bool IsTrialExpired =>
        State.Status is LicenseStatus.TrialExpired or LicenseStatus.TrialTimeInconsistent
            or LicenseStatus.InvalidLicensePresent;

    /// <summary>Prominent banner during active trial — only visible if not yet dismissed.</summary>
    public bool ShowTrialBanner => IsTrialActive && !_dismissed;

    /// <summary>Prominent banner on expired/invalid/clock-tampered state (always visible while the
    /// state holds — dismissal is for the trial banner only).</summary>
    public bool ShowExpiredBanner => IsTrialExpired;

    /// <summary>Non-dismissible small footer chip while trial is active and the banner has been
    /// dismissed.</summary>
    public bool ShowFooterTrialChip => IsTrialActive && _dismissed;

    /// <summary>Day count remaining in trial, rounded up. Returns 0 when no trial time remains.</summary>
    public int TrialDaysRemaining
    {
        get
        {
            var remaining = State.TrialTimeRemaining(_clock.UtcNow);
            if (remaining is null || remaining.Value <= TimeSpan.Zero)
            {
                return 0;
            }

            // Rounds any part-day up, so 36 hours left shows 2 days and 3 hours shows 1; 0 comes
            // only from the early return above.
            return (int)Math.Ceiling(remaining.Value.TotalDays);
        }
    }

    public string TrialBannerText
    {
        get
        {
            var days = TrialDaysRemaining;
            return days switch
            {
                > 1 => _strings.Format("license.trial.days", days),
                1 => _strings.Get("license.trial.oneDay"),
                _ => _strings.Get("license.trial.lessThanADay"),
            };
        }
    }

    /// <summary>
    /// TrialExpired and any other status get the generic ended text.
    /// </summary>
    public string ExpiredBannerText =>
        State.Status switch
        {
            LicenseStatus.TrialTimeInconsistent => _strings.Get("license.expired.clock"),
            LicenseStatus.InvalidLicensePresent => _strings.Get("license.expired.invalid"),
            _ => _strings.Get("license.expired.ended"),
        };

    public string LicenseDisplayText
    {
        get
        {
            // Read once so the licence check and the licence fields come from the same state.
            var state = State;
            if (state.IsLicensed && state.License is { } license)
            {
                // A blank holder name falls back to edition and kind.
                return string.IsNullOrWhiteSpace(license.LicensedTo)
                    ? _strings.Format("license.display.editionKind", license.Edition, license.LicenseKind)
                    : _strings.Format("license.display.licensedTo", license.LicensedTo);
            }

            // Also reached when licensed but no licence record is present; trial text appears only
            // for TrialActive.
            return state.Status == LicenseStatus.TrialActive
                ? TrialBannerText
                : _strings.Get("license.display.trialEnded");
        }
    }
}
