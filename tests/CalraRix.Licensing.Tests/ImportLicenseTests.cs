/*
 * These tests run license import and state refresh over a real SQLite app database in a temporary
 * directory created for each test instance. TestPolicy's key pair and a fixed TestClock are used
 * throughout. Build wires SqliteLicenseStore and a TrialService over SqliteTrialStateStore into a
 * LicenseStateProvider. It is called the same way before and after reopening, so the second store
 * reads what the first saved. Diagnostics are checked by capturing log lines in ListLogger.
 */
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;
using CalraRix.Licensing.Infrastructure.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalraRix.Licensing.Tests;

public sealed class ImportLicenseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calrarix-lic-").FullName;
    private readonly TestPolicy _policy = new();
    private readonly TestClock _clock = new(new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero));

    private string DatabasePath => Path.Combine(_dir, "app.db");

    [Fact]
    public async Task ImportValidatesSavesAndRefreshesOverSqlite()
    {
        using var validator = new EcdsaLicenseValidator(_policy);
        using (var appState = new AppStateStore(DatabasePath))
        {
            appState.EnsureCreated();
            var (store, provider) = Build(appState, validator);
            var useCase = new ImportLicenseUseCase(validator, store, provider);
            // The first refresh on an empty database starts the trial and saves its start. The
            // reopen later depends on that saved start.
            Assert.Equal(LicenseStatus.TrialActive, (await provider.RefreshAsync()).Status);

            var blank = await useCase.ExecuteAsync("  ");
            Assert.Equal(LicenseValidationFailureReason.Malformed, blank.Failure!.Reason);

            using var stranger = new TestPolicy();
            var rejected = await useCase.ExecuteAsync(stranger.Issue(TestPolicy.Payload()));
            Assert.False(rejected.IsAccepted);
            Assert.Equal(LicenseValidationFailureReason.SignatureInvalid, rejected.Failure!.Reason);
            Assert.Null(rejected.NewState);
            // A token from a foreign key yields no new state and is not saved: the store still
            // returns StoredLicense.None.
            Assert.Same(StoredLicense.None, await store.LoadAsync());

            var accepted = await useCase.ExecuteAsync(_policy.Issue(TestPolicy.Payload()));
            Assert.True(accepted.IsAccepted);
            Assert.Equal(LicenseStatus.Licensed, accepted.NewState!.Status);
        }

        // Both the licence and the trial start survive a reopen of the database.
        _clock.UtcNow = _clock.UtcNow.AddDays(40);
        using (var reopened = new AppStateStore(DatabasePath))
        {
            reopened.EnsureCreated();
            var (store, provider) = Build(reopened, validator);
            Assert.Equal(LicenseStatus.Licensed, (await provider.RefreshAsync()).Status);

            await store.ClearAsync();
            // Once the licence is cleared, the trial start saved at the first open applies again
            // and has expired.
            Assert.Equal(LicenseStatus.TrialExpired, (await provider.RefreshAsync()).Status);
        }
    }

    [Fact]
    public async Task UnreadableTrialStateReadsAsNone()
    {
        using var appState = new AppStateStore(DatabasePath);
        appState.EnsureCreated();
        var trialStore = new SqliteTrialStateStore(appState, NullLogger<SqliteTrialStateStore>.Instance);
        var state = new TrialState(_clock.UtcNow, _clock.UtcNow.AddHours(1));

        await trialStore.SaveAsync(state);
        Assert.Equal(state, await trialStore.LoadAsync());

        // The stored trial value is overwritten with JSON whose start is null. Loading then
        // returns null rather than a state.
        await appState.SetAsync("license.trial", "{\"trialStartedUtc\":null}");
        Assert.Null(await trialStore.LoadAsync());
    }

    [Fact]
    public void DiagnosticsLogImportResultsAndStartupState()
    {
        var logger = new ListLogger();
        var payload = TestPolicy.Payload();
        var licensed = new EffectiveLicenseState(LicenseStatus.Licensed, payload, null, null, null);
        var failure = new LicenseValidationFailure(LicenseValidationFailureReason.WrongProduct, "x", "LIC-9");

        LicenseDiagnostics.LogImportResult(logger, ImportLicenseResult.Accepted(payload, licensed));
        LicenseDiagnostics.LogImportResult(logger, ImportLicenseResult.Rejected(failure));
        LicenseDiagnostics.LogStartupState(logger, licensed);
        LicenseDiagnostics.LogStartupState(logger,
            new EffectiveLicenseState(LicenseStatus.TrialTimeInconsistent, null, null, null,
                new LicenseValidationFailure(LicenseValidationFailureReason.Malformed, "Empty token.")));

        // The last startup state logs two warnings: the stored licence's validation failure and
        // the clock inconsistency. LIC-1 comes from the default payload id.
        Assert.Equal(
            new[]
            {
                (LogLevel.Information, "License import succeeded (licenseId LIC-1)."),
                (LogLevel.Warning, "License import rejected: WrongProduct (licenseId LIC-9)."),
                (LogLevel.Information, "License active (licenseId LIC-1)."),
                (LogLevel.Warning, "Stored license failed validation: Malformed."),
                (LogLevel.Warning, "Trial clock inconsistency detected (possible clock rollback)."),
            },
            logger.Lines);
    }

    private (SqliteLicenseStore Store, LicenseStateProvider Provider) Build(AppStateStore appState, ILicenseValidator validator)
    {
        var store = new SqliteLicenseStore(appState, validator);
        var trial = new TrialService(_policy, new SqliteTrialStateStore(appState, NullLogger<SqliteTrialStateStore>.Instance), _clock);
        return (store, new LicenseStateProvider(store, trial));
    }

    /// <summary>
    /// Clearing the SQLite connection pools closes pooled connections, so the database file can be
    /// removed with the directory.
    /// </summary>
    public void Dispose()
    {
        _policy.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
