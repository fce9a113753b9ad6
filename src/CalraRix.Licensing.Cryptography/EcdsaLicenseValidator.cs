/*
 * Checks a license token in a fixed order and stops at the first failure: it decodes the token,
 * verifies the signature with the public key loaded once in the constructor, then checks the
 * signed payload against the policy's schema range, product name, major version and editions, and
 * finally checks the required fields. Every failure after the signature check carries its reason,
 * and all but the required-field one also carry the license id. The instance owns the ECDsa key
 * and releases it in Dispose.
 */
using System.Security.Cryptography;
using CalraRix.Licensing.Core;

namespace CalraRix.Licensing.Cryptography;

/// <summary>
/// Default license validator: ECDSA against the public key embedded in the product policy.
/// </summary>
public sealed class EcdsaLicenseValidator : ILicenseValidator, IDisposable
{
    /// <summary>
    /// Validate reads this policy's schema range, product name, entitlement major version and
    /// edition set on every call.
    /// </summary>
    private readonly ILicensePolicy _policy;
    /// <summary>
    /// After Dispose the key is gone, so Validate must not be called on a disposed instance.
    /// </summary>
    private readonly ECDsa _publicKey;

    public EcdsaLicenseValidator(ILicensePolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // Throws if the policy's key string is blank, is not base64, or does not import as a
        // SubjectPublicKeyInfo.
        _publicKey = EcdsaLicenseSigner.LoadPublicKey(policy.PublicKeySpkiBase64);
    }

    public void Dispose() => _publicKey.Dispose();

    public LicenseValidationResult Validate(string licenseToken)
    {
        if (!LicenseTokenCodec.TryDecode(
                licenseToken,
                out var payload,
                out var payloadBytes,
                out var signature,
                out var decodeError))
        {
            // Decode failures carry the Malformed reason, the same as an incompletely decoded token.
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.Malformed,
                decodeError ?? "Could not decode token.");
        }

        if (payload is null || payloadBytes is null || signature is null)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.Malformed,
                "Token decoded incompletely.");
        }

        // Verification uses the payload bytes exactly as they arrived, not a re-serialized
        // payload, so the policy checks below run only on content the key holder signed.
        if (!EcdsaLicenseSigner.Verify(payloadBytes, signature, _publicKey))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.SignatureInvalid,
                "Signature did not verify against the embedded public key.");
        }

        // The range is inclusive at both ends: with min 1 and max 2, versions 1 and 2 pass and
        // version 3 fails.
        if (payload.LicenseSchemaVersion < _policy.MinSupportedLicenseSchemaVersion
            || payload.LicenseSchemaVersion > _policy.MaxSupportedLicenseSchemaVersion)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.UnsupportedSchemaVersion,
                $"License schema version {payload.LicenseSchemaVersion} not supported " +
                $"(this build accepts {_policy.MinSupportedLicenseSchemaVersion}-{_policy.MaxSupportedLicenseSchemaVersion}).",
                payload.LicenseId);
        }

        // Ordinal comparison, so "calrarix" and "CalraRix" are different products.
        if (!string.Equals(payload.Product, _policy.ProductName, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.WrongProduct,
                $"License is for product '{payload.Product}', not '{_policy.ProductName}'.",
                payload.LicenseId);
        }

        // This needs an exact match, so a license for major 3 fails on a build that needs 4, and
        // so does a license for major 5.
        if (payload.MajorVersion != _policy.CurrentLicenseEntitlementMajor)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.WrongMajorVersion,
                $"License is for major version {payload.MajorVersion}; this build needs {_policy.CurrentLicenseEntitlementMajor}.",
                payload.LicenseId);
        }

        if (!_policy.SupportedEditions.Contains(payload.Edition))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.UnsupportedEdition,
                $"Edition '{payload.Edition}' is not recognized by this build.",
                payload.LicenseId);
        }

        // A whitespace-only id or kind counts as missing, and this failure is reported without the
        // license id.
        if (string.IsNullOrWhiteSpace(payload.LicenseId) || string.IsNullOrWhiteSpace(payload.LicenseKind))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.MissingRequiredField,
                "License is missing licenseId or licenseKind.");
        }

        return LicenseValidationResult.Success(payload);
    }
}
