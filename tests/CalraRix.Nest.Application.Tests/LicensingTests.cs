/*
 * Checks that a licence trial lets write use cases run and then refuses them once it expires, and
 * how the licence banner presenter turns trial and licence state into text and flags. Each test
 * starts a fresh TrialFixture, moves its shared clock, and either refreshes the provider or reads
 * the presenter directly. RecordingProxy stands in for the collection repository and records which
 * of its methods were reached. KeyStrings returns the raw localisation keys, so the expected texts
 * are keys and not translated sentences.
 */
using System.Reflection;
using CalraRix.Licensing.Core;
using CalraRix.Nest.Application.Collections;
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Tests;

/// <summary>
/// Records the name of each interface method called through the proxy, in call order.
/// </summary>
public class RecordingProxy : DispatchProxy
{
    public List<string> Calls { get; } = new();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // Every call is answered with a completed Task, which suits members that return a plain
        // Task, such as the DeleteAsync call used below.
        Calls.Add(targetMethod!.Name);
        return Task.CompletedTask;
    }
}

public class AppAccessPolicyTests
{
    [Fact]
    public async Task Trial_allows_writes_until_it_expires_then_use_cases_refuse_before_the_repository()
    {
        var trial = await TrialFixture.StartAsync();
        var policy = new AppAccessPolicy(trial.Provider);
        var repository = DispatchProxy.Create<ICollectionRepository, RecordingProxy>();
        // The generated proxy object is also a RecordingProxy, so its Calls list can be read back
        // after the use case runs.
        var calls = ((RecordingProxy)(object)repository).Calls;
        var deleteCollection = new DeleteCollectionUseCase(repository, policy);
        var id = new GroupId(Guid.NewGuid());

        Assert.True(policy.CanImportDocuments);
        await deleteCollection.ExecuteAsync(id);
        // While the trial is active, the use case reaches the repository exactly once.
        Assert.Equal(["DeleteAsync"], calls);

        // Thirty-one days is past the 30-day trial used by these tests, so the refresh moves the
        // status to TrialExpired.
        await trial.RefreshAtAsync(TimeSpan.FromDays(31));
        Assert.False(policy.CanEditDocumentMetadata);
        // The refusal carries both the licence status and the name of the use case that was
        // refused.
        var refused = await Assert.ThrowsAsync<OperationNotPermittedException>(() => deleteCollection.ExecuteAsync(id));
        Assert.Equal(LicenseStatus.TrialExpired, refused.Status);
        Assert.Equal(nameof(DeleteCollectionUseCase), refused.Operation);
        // The call list still holds only the first DeleteAsync, so the refusal happens before the
        // repository is touched.
        Assert.Single(calls);
    }
}

public class LicenseBannerPresenterTests
{
    /// <summary>
    /// Each call builds a new presenter over the fixture's provider and clock. Passing an existing
    /// state store simulates a restart that keeps persisted UI state.
    /// </summary>
    private static LicenseBannerPresenter Presenter(TrialFixture trial, MemoryAppStateStore? state = null) =>
        new(trial.Provider, trial.Clock, state ?? new MemoryAppStateStore(), new KeyStrings());

    [Theory]
    [InlineData(36, 2, "license.trial.days:2")]
    [InlineData(3, 1, "license.trial.oneDay")]
    [InlineData(0, 0, "license.trial.lessThanADay")]
    public async Task Trial_days_round_part_days_up(int hoursLeft, int expectedDays, string expectedText)
    {
        var trial = await TrialFixture.StartAsync();
        // The clock moves without a provider refresh, and the presenter reads the time through the
        // same clock. With 36 hours left, 1.5 days rounds up to 2. Three hours rounds up to 1. At
        // exactly the 30-day mark the count is 0 and the text switches to the less-than-a-day key.
        trial.Clock.UtcNow = trial.StartedUtc + TimeSpan.FromDays(30) - TimeSpan.FromHours(hoursLeft);
        var presenter = Presenter(trial);

        Assert.Equal(expectedDays, presenter.TrialDaysRemaining);
        Assert.Equal(expectedText, presenter.TrialBannerText);
        Assert.Equal(expectedText, presenter.LicenseDisplayText);
    }

    [Fact]
    public async Task Dismiss_swaps_banner_for_footer_chip_and_persists()
    {
        var trial = await TrialFixture.StartAsync();
        var state = new MemoryAppStateStore();
        var presenter = Presenter(trial, state);
        await presenter.InitializeAsync();
        Assert.True(presenter.ShowTrialBanner);
        Assert.False(presenter.ShowFooterTrialChip);

        await presenter.DismissAsync();
        Assert.False(presenter.ShowTrialBanner);
        Assert.True(presenter.ShowFooterTrialChip);
        // Dismissal is persisted as the string "true" under the presenter's public key.
        Assert.Equal("true", state.Values[LicenseBannerPresenter.TrialBannerDismissedKey]);

        // A second presenter on the same store stands for an app restart, and it must pick up the
        // dismissal during InitializeAsync.
        var restarted = Presenter(trial, state);
        await restarted.InitializeAsync();
        Assert.True(restarted.TrialBannerDismissed);
        Assert.False(restarted.ShowTrialBanner);
    }

    [Theory]
    [InlineData(31, false, LicenseStatus.TrialExpired, "license.expired.ended")]
    [InlineData(-2, false, LicenseStatus.TrialTimeInconsistent, "license.expired.clock")]
    [InlineData(31, true, LicenseStatus.InvalidLicensePresent, "license.expired.invalid")]
    public async Task Expired_banner_text_follows_the_status(int daysSinceStart, bool badLicenseStored, LicenseStatus expectedStatus, string expectedText)
    {
        var trial = await TrialFixture.StartAsync();
        if (badLicenseStored)
        {
            // A stored licence with no payload and a signature failure makes the status
            // InvalidLicensePresent, even though the trial is also past its end.
            trial.Licenses.Stored = new StoredLicense(null, new LicenseValidationFailure(LicenseValidationFailureReason.SignatureInvalid, "bad"), "token");
        }

        // Minus two days puts the clock before the trial start, which gives TrialTimeInconsistent
        // instead of an expiry.
        var state = await trial.RefreshAtAsync(TimeSpan.FromDays(daysSinceStart));
        var presenter = Presenter(trial);

        Assert.Equal(expectedStatus, state.Status);
        Assert.True(presenter.ShowExpiredBanner);
        Assert.False(presenter.ShowTrialBanner || presenter.ShowFooterTrialChip);
        Assert.Equal(expectedText, presenter.ExpiredBannerText);
        // Every expired-style status reports zero days left and the same trial-ended display key.
        Assert.Equal(0, presenter.TrialDaysRemaining);
        Assert.Equal("license.display.trialEnded", presenter.LicenseDisplayText);
    }
}
