using CalraRix.Guard.Application.Localization;
using CalraRix.Guard.Application.State;
using CalraRix.Licensing.Core;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// The main-window license banner: a thin, inline notice shown for every
/// license status other than <see cref="LicenseStatus.Licensed"/>. Reads
/// <see cref="ILicenseStateProvider"/> live and persists only the
/// dismissed-for-this-status flag, under <see cref="DismissedStatusKey"/>.
/// </summary>
/// <remarks>
/// A dismissal is remembered per distinct <see cref="LicenseStatus"/> (stored
/// as its name) and never expires on time alone; only a change to a different
/// notice status brings the full banner back.
/// </remarks>
public sealed class LicenseBannerPresenter
{
    public const string DismissedStatusKey = "ui.licenseNotice.dismissedForStatus";

    private readonly ILicenseStateProvider _stateProvider;
    private readonly IGuardSettingsStore _settings;
    private readonly IUiStrings _strings;
    private readonly TimeProvider _timeProvider;
    private string? _dismissedForStatus;

    public LicenseBannerPresenter(
        ILicenseStateProvider stateProvider,
        IGuardSettingsStore settings,
        IUiStrings strings,
        TimeProvider? timeProvider = null)
    {
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _strings = strings ?? throw new ArgumentNullException(nameof(strings));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Read once at construction; changes made to the setting elsewhere afterwards are not
        // picked up.
        _dismissedForStatus = _settings.GetSetting(DismissedStatusKey);
    }

    private EffectiveLicenseState State => _stateProvider.Current;

    private bool NoticeApplies => State.Status != LicenseStatus.Licensed;

    /// <summary>True only inside an actual evaluation window.</summary>
    public bool IsTrialActive => State.Status == LicenseStatus.TrialActive;

    /// <summary>The attention color: true for every notice state except the calm trial accent.</summary>
    public bool IsWarning => NoticeApplies && !IsTrialActive;

    /// <summary>
    /// Matched against the status name, so renaming an enum member brings a dismissed banner back.
    /// </summary>
    private bool Dismissed => NoticeApplies && _dismissedForStatus == State.Status.ToString();

    /// <summary>Full inline banner shows only for an applicable status the user hasn't dismissed yet.</summary>
    public bool ShowBanner => NoticeApplies && !Dismissed;

    /// <summary>Compact status chip shows once the banner is dismissed.</summary>
    public bool ShowChip => NoticeApplies && Dismissed;

    /// <summary>Whole days remaining in the evaluation window, always non-negative (never shows "-1 days" once expired).</summary>
    public int TrialDaysRemaining
    {
        get
        {
            var remaining = State.TrialTimeRemaining(_timeProvider.GetUtcNow());
            // Rounded up, e.g. 2.1 days left shows 3; an absent value or negative time shows 0.
            return Math.Max(0, (int)Math.Ceiling(remaining?.TotalDays ?? 0));
        }
    }

    /// <summary>Banner headline for the current status.</summary>
    public string BannerText
    {
        get
        {
            if (IsTrialActive)
                return _strings.Format(TrialDaysRemaining == 1 ? "banner.trial.one" : "banner.trial.many", TrialDaysRemaining);

            // Every status that is neither a trial nor licensed falls through here.
            return ExpiredBannerText();
        }
    }

    /// <summary>Compact chip label once dismissed.</summary>
    public string ChipText
    {
        get
        {
            if (IsTrialActive)
                return _strings.Format(
                    TrialDaysRemaining == 1 ? "banner.chip.trial.one" : "banner.chip.trial.many",
                    TrialDaysRemaining);

            return ExpiredChipText();
        }
    }

    /// <summary>
    /// Hides the full banner (the chip shows instead) until a status change
    /// introduces a different notice state; the dismissal is persisted.
    /// </summary>
    public void Dismiss()
    {
        // Nothing is stored while licensed, so an earlier dismissal stays in place.
        if (!NoticeApplies)
            return;

        _dismissedForStatus = State.Status.ToString();
        // The dismissal is saved at once, so it still holds after a restart.
        _settings.SetSetting(DismissedStatusKey, _dismissedForStatus);
    }

    private string ExpiredBannerText() => State.Status switch
    {
        LicenseStatus.TrialTimeInconsistent => _strings.Get("banner.expired.clock"),
        LicenseStatus.InvalidLicensePresent => _strings.Get("banner.expired.invalid"),
        _ => _strings.Get("banner.expired.default"),
    };

    private string ExpiredChipText() => State.Status switch
    {
        LicenseStatus.TrialTimeInconsistent => _strings.Get("banner.chip.clock"),
        LicenseStatus.InvalidLicensePresent => _strings.Get("banner.chip.invalid"),
        _ => _strings.Get("banner.chip.expired"),
    };
}
