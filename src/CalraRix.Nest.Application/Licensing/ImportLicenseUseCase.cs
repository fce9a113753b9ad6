// ─────────────────────────────────────────────────────────────────────────────
// Application use case - drives ILicenseValidator / ILicenseStore /
// ILicenseStateProvider. Does not call any platform API directly; all
// platform concerns live behind those interfaces.
// ─────────────────────────────────────────────────────────────────────────────
using System.Threading.Tasks;
using CalraRix.Licensing.Core;

namespace CalraRix.Nest.Application.Licensing {

    /// <summary>
    /// Imports a license token by rejecting blank input, validating the token, saving it, then
    /// refreshing and returning the effective license state. The three collaborators are injected
    /// through the constructor, which throws if any is null. The order validate, save, refresh
    /// means a rejected token is never saved and the refresh runs only after a save completes.
    /// Exceptions from saving or refreshing reach the caller instead of becoming a rejection.
    /// </summary>
    public sealed class ImportLicenseUseCase
    {
        private readonly ILicenseValidator      _validator;
        private readonly ILicenseStore          _store;
        private readonly ILicenseStateProvider  _stateProvider;

        public ImportLicenseUseCase(
            ILicenseValidator validator,
            ILicenseStore store,
            ILicenseStateProvider stateProvider)
        {
            _validator     = validator     ?? throw new System.ArgumentNullException(nameof(validator));
            _store         = store         ?? throw new System.ArgumentNullException(nameof(store));
            _stateProvider = stateProvider ?? throw new System.ArgumentNullException(nameof(stateProvider));
        }

        public async System.Threading.Tasks.Task<ImportLicenseResult> ExecuteAsync(
            string licenseToken,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace token is rejected as malformed before the validator is
            // called.
            if (string.IsNullOrWhiteSpace(licenseToken))
                return ImportLicenseResult.Rejected(new LicenseValidationFailure(
                    LicenseValidationFailureReason.Malformed, "Empty token.", null));

            LicenseValidationResult result = _validator.Validate(licenseToken);
            // A result marked valid but with no payload is also rejected, so Accepted only ever
            // receives a non-null payload.
            if (!result.IsValid || result.Payload is null)
                return ImportLicenseResult.Rejected(result.Failure);

            await _store.SaveAsync(licenseToken, cancellationToken).ConfigureAwait(false);

            EffectiveLicenseState state =
                await _stateProvider.RefreshAsync(cancellationToken).ConfigureAwait(false);

            return ImportLicenseResult.Accepted(result.Payload, state);
        }
    }
}
