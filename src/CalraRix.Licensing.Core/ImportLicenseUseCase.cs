/*
 * Imports a license token in order: reject a blank token without calling the validator, validate
 * it, and only for a valid result with a payload save the raw token and then refresh the effective
 * license state. Any rejection returns a failure and leaves the store and state untouched.
 */
using Microsoft.Extensions.Logging;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Admin import path: validate the token, persist it, refresh state.
/// </summary>
public sealed class ImportLicenseUseCase
{
    private readonly ILicenseValidator _validator;
    private readonly ILicenseStore _store;
    private readonly ILicenseStateProvider _stateProvider;

    public ImportLicenseUseCase(
        ILicenseValidator validator,
        ILicenseStore store,
        ILicenseStateProvider stateProvider)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
    }

    /// <summary>
    /// Validates the token; when valid, saves it to the store and returns the refreshed license state.
    /// </summary>
    public async Task<ImportLicenseResult> ExecuteAsync(
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
        {
            return ImportLicenseResult.Rejected(new LicenseValidationFailure(
                LicenseValidationFailureReason.Malformed,
                "Empty token.",
                null));
        }

        LicenseValidationResult result = _validator.Validate(licenseToken);
        // A result marked valid but with no payload is still rejected, so Accepted is only reached
        // with a non-null payload.
        if (!result.IsValid || result.Payload == null)
        {
            return ImportLicenseResult.Rejected(result.Failure);
        }

        // The save runs before the refresh, so if the save fails or is cancelled the method throws
        // and no refresh runs.
        await _store.SaveAsync(licenseToken, cancellationToken).ConfigureAwait(false);

        EffectiveLicenseState refreshed = await _stateProvider.RefreshAsync(cancellationToken).ConfigureAwait(false);
        return ImportLicenseResult.Accepted(result.Payload, refreshed);
    }
}
