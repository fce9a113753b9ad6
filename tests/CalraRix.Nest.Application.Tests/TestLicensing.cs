/*
 * In-memory fakes for the clock, the trial store, the licence store, the app state store and the
 * UI strings, plus TrialFixture, which wires them to the real LicenseStateProvider and
 * TrialService under NestLicensePolicy. Tests share a fixture's settable clock and licence store,
 * move the time, and refresh the provider to see the resulting state.
 */
using CalraRix.Licensing.Core;
using CalraRix.Nest.Application;
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Localization;

namespace CalraRix.Nest.Application.Tests;

internal sealed class TestClock : IClock
{
    /// <summary>
    /// A fixed starting instant keeps trial arithmetic the same on every run, and tests move it by
    /// setting UtcNow.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
}

internal sealed class MemoryTrialStore : ITrialStateStore
{
    /// <summary>
    /// This field is null until the first SaveAsync.
    /// </summary>
    private TrialState? _state;
    public Task<TrialState?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_state);
    public Task SaveAsync(TrialState state, CancellationToken cancellationToken = default) { _state = state; return Task.CompletedTask; }
}

internal sealed class MemoryLicenseStore : ILicenseStore
{
    public StoredLicense Stored { get; set; } = StoredLicense.None;
    public Task<StoredLicense> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored);
    /// <summary>
    /// Saving a token is not supported here, so tests assign Stored directly instead.
    /// </summary>
    public Task SaveAsync(string licenseToken, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ClearAsync(CancellationToken cancellationToken = default) { Stored = StoredLicense.None; return Task.CompletedTask; }
}

internal sealed class MemoryAppStateStore : IAppStateStore
{
    public Dictionary<string, string?> Values { get; } = new();
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default) { Values[key] = value; return Task.CompletedTask; }
}

internal sealed class KeyStrings : IUiStrings
{
    public string Get(string key) => key;
    /// <summary>
    /// For example, Format("license.trial.days", 2) gives "license.trial.days:2", which the
    /// presenter tests compare against.
    /// </summary>
    public string Format(string key, params object[] args) => key + ":" + string.Join(",", args);
}

/// <summary>A fresh trial under Nest's policy, started at the test clock's time.</summary>
internal sealed class TrialFixture
{
    public TestClock Clock { get; } = new();
    public MemoryLicenseStore Licenses { get; } = new();
    public LicenseStateProvider Provider { get; }
    public DateTimeOffset StartedUtc { get; }

    private TrialFixture()
    {
        // The start time is captured before any test moves the clock, and RefreshAtAsync offsets
        // from it.
        StartedUtc = Clock.UtcNow;
        Provider = new LicenseStateProvider(Licenses, new TrialService(new NestLicensePolicy(), new MemoryTrialStore(), Clock));
    }

    public static async Task<TrialFixture> StartAsync()
    {
        var fixture = new TrialFixture();
        // One refresh at the start time gives the trial its starting state before any test moves
        // the clock.
        await fixture.Provider.RefreshAsync();
        return fixture;
    }

    public Task<EffectiveLicenseState> RefreshAtAsync(TimeSpan sinceStart)
    {
        // The offset is measured from the trial start and not from the current clock, so repeated
        // calls do not add up.
        Clock.UtcNow = StartedUtc + sinceStart;
        return Provider.RefreshAsync();
    }
}
