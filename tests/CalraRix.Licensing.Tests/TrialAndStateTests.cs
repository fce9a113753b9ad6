/*
 * These tests drive TrialService and LicenseStateProvider with in-memory stores and a settable
 * clock that starts at Start. Trial state is a pair: the start and the last time seen. An
 * evaluation moves the last-seen time forward but not back. Expiry is the start plus
 * TrialDuration. A clock that is behind the last-seen time by more than ClockRollbackTolerance is
 * inconsistent. The provider joins the stored licence with the trial verdict, and the test records
 * the statuses it reports through StateChanged.
 */
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;

namespace CalraRix.Licensing.Tests;

public class TrialAndStateTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task TrialStartsOnFirstRunAndExpiresExactlyAtItsEnd()
    {
        using var policy = new TestPolicy();
        var store = new MemoryTrialStore();
        var clock = new TestClock(Start);
        var trial = new TrialService(policy, store, clock);

        var first = await trial.EvaluateAsync();
        Assert.Equal(LicenseStatus.TrialActive, first.Status);
        Assert.Equal(Start + policy.TrialDuration, first.ExpiresUtc);
        // The first evaluation saves the same time as both the start and the last-seen time.
        Assert.Equal(new TrialState(Start, Start), store.State);

        clock.UtcNow = Start.AddDays(10);
        var active = await trial.EvaluateAsync();
        Assert.True(active.IsActive);
        Assert.Equal(Start.AddDays(10), store.State!.LastSeenUtc);

        // One tick before start plus 30 days the trial is still active, and at exactly that moment
        // it has expired. The end is exclusive.
        clock.UtcNow = Start + policy.TrialDuration - TimeSpan.FromTicks(1);
        Assert.Equal(LicenseStatus.TrialActive, (await trial.EvaluateAsync()).Status);
        clock.UtcNow = Start + policy.TrialDuration;
        Assert.Equal(LicenseStatus.TrialExpired, (await trial.EvaluateAsync()).Status);
    }

    [Fact]
    public async Task ClockMovedBackBeyondTheToleranceIsInconsistent()
    {
        using var policy = new TestPolicy();
        var store = new MemoryTrialStore { State = new TrialState(Start, Start.AddDays(5)) };
        var clock = new TestClock(Start.AddDays(5) - TimeSpan.FromMinutes(30));
        var trial = new TrialService(policy, store, clock);

        // The clock is 30 minutes behind the last-seen time, which is within the one-hour
        // tolerance. The trial stays active and last seen is not moved back.
        Assert.Equal(LicenseStatus.TrialActive, (await trial.EvaluateAsync()).Status);
        Assert.Equal(Start.AddDays(5), store.State!.LastSeenUtc);

        clock.UtcNow = Start.AddDays(5) - TimeSpan.FromHours(2);
        // Two hours behind is beyond the tolerance. So is a time before the trial start, which is
        // checked next.
        Assert.Equal(LicenseStatus.TrialTimeInconsistent, (await trial.EvaluateAsync()).Status);

        clock.UtcNow = Start - TimeSpan.FromHours(2);
        Assert.Equal(LicenseStatus.TrialTimeInconsistent, (await trial.EvaluateAsync()).Status);
    }

    [Fact]
    public async Task AFailingSaveStillReturnsAVerdict()
    {
        using var policy = new TestPolicy();
        var store = new MemoryTrialStore { FailSaves = true };
        var trial = new TrialService(policy, store, new TestClock(Start));

        var result = await trial.EvaluateAsync();

        // The save throws, yet evaluation still returns TrialActive, and nothing is stored.
        Assert.Equal(LicenseStatus.TrialActive, result.Status);
        Assert.Null(store.State);
    }

    [Fact]
    public async Task EffectiveStateFollowsLicenceThenTrial()
    {
        using var policy = new TestPolicy();
        using var validator = new EcdsaLicenseValidator(policy);
        var licences = new MemoryLicenseStore(validator);
        var trialStore = new MemoryTrialStore();
        var clock = new TestClock(Start);
        var provider = new LicenseStateProvider(licences, new TrialService(policy, trialStore, clock));
        var raised = new List<LicenseStatus>();
        provider.StateChanged += (_, state) => raised.Add(state.Status);
        Assert.False(provider.Current.GrantsFullAccess);

        // An invalid stored licence travels with an active trial without blocking it.
        await licences.SaveAsync("not-a-token");
        var withTrial = await provider.RefreshAsync();
        Assert.Equal(LicenseStatus.TrialActive, withTrial.Status);
        Assert.Equal(LicenseValidationFailureReason.Malformed, withTrial.ValidationFailure!.Reason);
        Assert.Equal(TimeSpan.FromDays(30), withTrial.TrialTimeRemaining(Start));

        clock.UtcNow = Start.AddDays(31);
        // After the trial ends with an invalid licence still stored, the status is
        // InvalidLicensePresent, not TrialExpired.
        var blocked = await provider.RefreshAsync();
        Assert.Equal(LicenseStatus.InvalidLicensePresent, blocked.Status);
        Assert.False(blocked.GrantsFullAccess);

        await licences.SaveAsync(policy.Issue(TestPolicy.Payload()));
        var licensed = await provider.RefreshAsync();
        Assert.True(licensed.IsLicensed);
        // Current is the same object that RefreshAsync returned.
        Assert.Same(licensed, provider.Current);
        Assert.Equal(new[] { LicenseStatus.TrialActive, LicenseStatus.InvalidLicensePresent, LicenseStatus.Licensed }, raised);
    }

    private sealed class MemoryLicenseStore(ILicenseValidator validator) : ILicenseStore
    {
        private string? _token;

        /// <summary>
        /// The token is validated on every load, so the returned StoredLicense carries either its
        /// payload or its failure. StoredLicense.None is returned while nothing is saved.
        /// </summary>
        public Task<StoredLicense> LoadAsync(CancellationToken cancellationToken = default)
        {
            if (_token is null)
            {
                return Task.FromResult(StoredLicense.None);
            }

            var result = validator.Validate(_token);
            return Task.FromResult(new StoredLicense(result.Payload, result.Failure, _token));
        }

        public Task SaveAsync(string licenseToken, CancellationToken cancellationToken = default)
        {
            _token = licenseToken;
            return Task.CompletedTask;
        }

        public Task ClearAsync(CancellationToken cancellationToken = default)
        {
            _token = null;
            return Task.CompletedTask;
        }
    }
}
