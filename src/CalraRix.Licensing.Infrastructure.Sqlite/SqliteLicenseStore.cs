/*
 * Keeps the raw license token under a single app_state key and re-checks it with the validator on
 * every load. LoadAsync returns StoredLicense.None for a missing or blank token. Otherwise it
 * returns either the validated payload or the validation failure, always together with the raw
 * token. ClearAsync writes an empty string instead of deleting the row, and LoadAsync's blank
 * check turns that back into None.
 */
namespace CalraRix.Licensing.Infrastructure.Sqlite;

/// <summary>
/// Persists the raw license token in the app_state table and revalidates it with ILicenseValidator on load.
/// </summary>
public sealed class SqliteLicenseStore : CalraRix.Licensing.Core.ILicenseStore
{
    private const string AppStateKey = "license.token";

    private readonly AppStateStore _appState;
    private readonly CalraRix.Licensing.Core.ILicenseValidator _validator;

    public SqliteLicenseStore(AppStateStore appState, CalraRix.Licensing.Core.ILicenseValidator validator)
    {
        _appState = appState ?? throw new System.ArgumentNullException(nameof(appState));
        _validator = validator ?? throw new System.ArgumentNullException(nameof(validator));
    }

    public async System.Threading.Tasks.Task<CalraRix.Licensing.Core.StoredLicense> LoadAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var token = await _appState.GetAsync(AppStateKey, cancellationToken).ConfigureAwait(false);
        // The empty string written by ClearAsync ends up here as well.
        if (string.IsNullOrWhiteSpace(token))
        {
            return CalraRix.Licensing.Core.StoredLicense.None;
        }

        // Validation runs on each load, so a token that has become invalid since it was saved
        // comes back with a failure rather than a payload.
        var validation = _validator.Validate(token);
        return validation.IsValid
            ? new CalraRix.Licensing.Core.StoredLicense(validation.Payload, (CalraRix.Licensing.Core.LicenseValidationFailure?)null, token)
            : new CalraRix.Licensing.Core.StoredLicense((CalraRix.Licensing.Core.LicensePayload?)null, validation.Failure, token);
    }

    public System.Threading.Tasks.Task SaveAsync(string licenseToken, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(licenseToken);
        return _appState.SetAsync(AppStateKey, licenseToken, cancellationToken);
    }

    public System.Threading.Tasks.Task ClearAsync(System.Threading.CancellationToken cancellationToken = default) =>
        _appState.SetAsync(AppStateKey, string.Empty, cancellationToken);
}
