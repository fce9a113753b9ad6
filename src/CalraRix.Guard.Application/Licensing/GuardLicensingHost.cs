/*
 * Builds and holds Guard's licensing objects. CreateAsync opens the application-state store and
 * ensures its schema exists. It then wires a validator, SQLite trial and license stores over that
 * one store, a trial service and a state provider. It refreshes the state once before building the
 * access policy and the license-import use case, so the host is returned with its state already
 * loaded. The constructor is private, so every instance comes from CreateAsync. The host keeps the
 * store and validator so that Dispose can release them.
 */
using CalraRix.Licensing.Cryptography;
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Infrastructure.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// Composition root for Guard's licensing stack: trial and license state live
/// in their own application-state database (<c>app.db</c>).
/// </summary>
public sealed class GuardLicensingHost : IDisposable
{
    private readonly AppStateStore _appState;
    private readonly EcdsaLicenseValidator _validator;

    public IGuardAccessPolicy AccessPolicy { get; }
    public ILicenseStateProvider StateProvider { get; }
    public ImportLicenseUseCase ImportLicense { get; }

    /// <summary>Effective state as of the last <see cref="ILicenseStateProvider.RefreshAsync"/>.</summary>
    public EffectiveLicenseState CurrentState => StateProvider.Current;

    private GuardLicensingHost(
        AppStateStore appState,
        EcdsaLicenseValidator validator,
        ILicenseStateProvider stateProvider,
        IGuardAccessPolicy accessPolicy,
        ImportLicenseUseCase importLicense)
    {
        _appState = appState;
        _validator = validator;
        StateProvider = stateProvider;
        AccessPolicy = accessPolicy;
        ImportLicense = importLicense;
    }

    /// <param name="appDatabasePath">Normally <see cref="AppPaths.AppStateDatabase"/>.</param>
    /// <param name="policy">Defaults to <see cref="GuardLicensePolicy"/>.</param>
    /// <param name="clock">Defaults to <see cref="SystemClock"/>.</param>
    public static async Task<GuardLicensingHost> CreateAsync(
        string appDatabasePath,
        ILicensePolicy? policy = null,
        IClock? clock = null,
        ILoggerFactory? loggerFactory = null,
        CancellationToken cancellationToken = default)
    {
        policy ??= new GuardLicensePolicy();
        clock ??= new SystemClock();

        // With no logger factory, the null factory is used, so the trial store always receives a
        // logger without any null check.
        var trialLogger = (loggerFactory ?? NullLoggerFactory.Instance)
            .CreateLogger<SqliteTrialStateStore>();

        var appState = new AppStateStore(appDatabasePath);
        // The schema must exist before either SQLite store or the trial service reads from the
        // database.
        appState.EnsureCreated();

        var validator = new EcdsaLicenseValidator(policy);
        var trialStore = new SqliteTrialStateStore(appState, trialLogger);
        var licenseStore = new SqliteLicenseStore(appState, validator);
        var trialService = new TrialService(policy, trialStore, clock);
        var stateProvider = new LicenseStateProvider(licenseStore, trialService);
        // Loads the stored license and trial state now, so CurrentState and the access policy
        // reflect the database from the first read rather than before any refresh.
        await stateProvider.RefreshAsync(cancellationToken).ConfigureAwait(false);

        var accessPolicy = new GuardAccessPolicy(stateProvider);
        // The import use case shares the same validator, license store and state provider
        // instances that the access policy reads through.
        var importLicense = new ImportLicenseUseCase(validator, licenseStore, stateProvider);

        return new GuardLicensingHost(appState, validator, stateProvider, accessPolicy, importLicense);
    }

    public void Dispose()
    {
        // Only the validator and the app-state store are disposed here; the state provider, policy
        // and use case are not.
        _validator.Dispose();
        _appState.Dispose();
    }
}
