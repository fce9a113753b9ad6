/*
 * These tests check the Guard licensing host built over the app database. They cover a trial that
 * starts on first run, expiry enforced through the access policy on the job, snapshot and
 * retention services, and rejection of a token signed by another key. They also cover the banner
 * presenter's texts and its per-status dismissal. Fakes stand in for the state provider, settings
 * store and UI strings. KeyStrings returns keys as they are and appends format arguments, so
 * expected texts read like "banner.trial.many:3". TestClock lets a test move time forward.
 */
using System.Security.Cryptography;
using CalraRix.Guard.Application.Licensing;
using CalraRix.Guard.Application.Localization;
using CalraRix.Guard.Application.State;
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;
using CalraRix.Protection.Core.Jobs;

namespace CalraRix.Guard.Tests;

public sealed class LicensingTests
{
    [Fact]
    public async Task Trial_starts_on_first_run_and_once_expired_the_services_refuse_mutations()
    {
        using var w = new GuardWorld();
        var clock = new TestClock { UtcNow = DateTimeOffset.UtcNow };
        using var host = await GuardLicensingHost.CreateAsync(w.AppDatabase, clock: clock);
        Assert.Equal(LicenseStatus.TrialActive, host.CurrentState.Status);
        // On first run the trial lasts 30 days, counted from the clock's current time.
        Assert.Equal(clock.UtcNow + TimeSpan.FromDays(30), host.CurrentState.TrialExpiresUtc);
        Assert.True(host.AccessPolicy.GrantsFullAccess);
        var s = w.Services(host.AccessPolicy);
        var job = s.Jobs.CreateJob(w.Request());

        clock.UtcNow += TimeSpan.FromDays(31);
        // The access policy sees expiry only after the state provider is refreshed. Moving the
        // clock alone is not enough.
        await host.StateProvider.RefreshAsync();
        Assert.Equal(LicenseStatus.TrialExpired, host.AccessPolicy.CurrentStatus);
        Assert.Throws<OperationNotPermittedException>(() => s.Jobs.CreateJob(w.Request()));
        Assert.Throws<OperationNotPermittedException>(() => s.Snapshots.CreateSnapshot(job.Id));
        Assert.Throws<OperationNotPermittedException>(() => s.Retention.Run(job.Id, RetentionPolicy.KeepLast(1)));
        // The snapshot refused at expiry left nothing committed in the archive.
        Assert.Empty(w.Archive.ListCommittedSnapshotIds(job.Id));

        // A restart on the same app database does not begin a new trial.
        using var reopened = await GuardLicensingHost.CreateAsync(w.AppDatabase, clock: clock);
        // The trial start is read back from the same app database, so the reopened host is still
        // expired rather than starting a new trial.
        Assert.False(reopened.AccessPolicy.IsAllowed(GuardCapability.CreateSnapshot));
    }

    [Fact]
    public async Task Token_not_signed_by_the_product_key_is_rejected_and_changes_nothing()
    {
        using var w = new GuardWorld();
        using var host = await GuardLicensingHost.CreateAsync(w.AppDatabase);
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload is signed with a freshly made key, not with the product key, so import must
        // fail on the signature.
        var token = EcdsaLicenseSigner.Issue(
            new LicensePayload(1, "Guard", "Personal", 1, "Perpetual", "L-1", DateTimeOffset.UtcNow, "Someone", "someone@example.test"), foreignKey);

        var result = await host.ImportLicense.ExecuteAsync(token);

        Assert.False(result.IsAccepted);
        Assert.Equal(LicenseValidationFailureReason.SignatureInvalid, result.Failure!.Reason);
        Assert.Equal(LicenseStatus.TrialActive, host.CurrentState.Status);
        // The reopened host reports no validation failure, so the rejected token was not
        // persisted.
        using var reopened = await GuardLicensingHost.CreateAsync(w.AppDatabase);
        Assert.Equal(LicenseStatus.TrialActive, reopened.CurrentState.Status);
        Assert.Null(reopened.CurrentState.ValidationFailure);
    }

    /// <summary>
    /// Remaining days round up in these rows: 2.1 days left shows 3 and 0.5 shows 1. Each expired
    /// or invalid status has its own banner key and is a warning.
    /// </summary>
    [Theory]
    [InlineData(LicenseStatus.TrialActive, 2.1, "banner.trial.many:3", "banner.chip.trial.many:3", false)]
    [InlineData(LicenseStatus.TrialActive, 0.5, "banner.trial.one:1", "banner.chip.trial.one:1", false)]
    [InlineData(LicenseStatus.TrialExpired, 0, "banner.expired.default", "banner.chip.expired", true)]
    [InlineData(LicenseStatus.TrialTimeInconsistent, 0, "banner.expired.clock", "banner.chip.clock", true)]
    [InlineData(LicenseStatus.InvalidLicensePresent, 0, "banner.expired.invalid", "banner.chip.invalid", true)]
    public void Banner_and_chip_texts_follow_the_status(LicenseStatus status, double daysLeft, string banner, string chip, bool warning)
    {
        var presenter = new LicenseBannerPresenter(new FixedStateProvider(State(status, daysLeft)), new MemorySettings(), new KeyStrings());

        Assert.True(presenter.ShowBanner);
        Assert.Equal(banner, presenter.BannerText);
        Assert.Equal(chip, presenter.ChipText);
        Assert.Equal(warning, presenter.IsWarning);
    }

    [Fact]
    public void Dismiss_is_remembered_per_status_through_the_settings_store()
    {
        var settings = new MemorySettings();
        var provider = new FixedStateProvider(State(LicenseStatus.TrialExpired, 0));
        // Only the dismissal is kept, in the shared settings store. A new presenter over that
        // store stands in for a restart.
        new LicenseBannerPresenter(provider, settings, new KeyStrings()).Dismiss();

        var afterRestart = new LicenseBannerPresenter(provider, settings, new KeyStrings());
        Assert.False(afterRestart.ShowBanner);
        Assert.True(afterRestart.ShowChip);

        // The dismissal is tied to the status it was made under. A different status shows the
        // banner again.
        provider.Current = State(LicenseStatus.TrialTimeInconsistent, 0);
        Assert.True(afterRestart.ShowBanner);

        // Once Licensed, neither the banner nor the chip is shown.
        provider.Current = State(LicenseStatus.Licensed, 0);
        Assert.False(afterRestart.ShowBanner || afterRestart.ShowChip);
    }

    /// <summary>
    /// Only the status and the trial expiry, daysLeft from now, are set. The other fields are null.
    /// </summary>
    private static EffectiveLicenseState State(LicenseStatus status, double daysLeft) =>
        new(status, null, null, DateTimeOffset.UtcNow + TimeSpan.FromDays(daysLeft), null);

    private sealed class FixedStateProvider(EffectiveLicenseState state) : ILicenseStateProvider
    {
        public EffectiveLicenseState Current { get; set; } = state;
        public Task<EffectiveLicenseState> RefreshAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
        /// <summary>
        /// Subscriptions are ignored and no event is ever raised. Status switches in these tests
        /// are seen only because the presenter reads Current again.
        /// </summary>
        public event EventHandler<EffectiveLicenseState>? StateChanged { add { } remove { } }
    }

    private sealed class MemorySettings : IGuardSettingsStore
    {
        private readonly Dictionary<string, string> _values = new();
        public string? GetSetting(string key) => _values.GetValueOrDefault(key);
        public void SetSetting(string key, string value) => _values[key] = value;
    }

    private sealed class KeyStrings : IUiStrings
    {
        public string Get(string key) => key;
        /// <summary>
        /// Format returns the key, a colon and the arguments joined by commas, for example
        /// "banner.trial.one:1".
        /// </summary>
        public string Format(string key, params object[] args) => key + ":" + string.Join(",", args);
    }
}

internal sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; }
}
