using System;
using System.Security.Cryptography;
using System.Text.Json;
using CalraRix.Nest.Application.Licensing;

namespace CalraRix.Nest.Licensing;

/// <summary>
/// Bounded-context-level signing/verification entry point.
/// Signing uses the private key (issuer side); verification uses only
/// the public key. The runtime <see cref="ILicenseValidator"/> is
/// <see cref="EcdsaLicenseValidator"/>.
/// </summary>
public static class EcdsaLicenseSigner
{
    /// <summary>
    /// Signs a <see cref="LicensePayload"/> with the given ECDSA private key
    /// and returns the signature bytes (raw 64-byte IEEE-P1363 form for
    /// P-256).
    /// </summary>
    public static byte[] Sign(LicensePayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);
        // The signature covers these re-serialized bytes, so the issuer and the verifier must both
        // go through SerializeCanonical; any change to field order or formatting there invalidates
        // every token already issued.
        var canonicalBytes = LicenseTokenCodec.SerializeCanonical(payload);
        // P1363 output is r||s with fixed-width halves, so a P-256 signature is always 64 bytes
        // (32 + 32) and never DER-encoded; Verify must use the same format.
        return privateKey.SignData(
            canonicalBytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Encodes (payload, signature) into the wire-format the runtime decoder
    /// expects: <c>base64url(canonicalJson) + "." + base64url(signature)</c>.
    /// </summary>
    public static string Issue(LicensePayload payload, ECDsa privateKey)
    {
        // Sign serializes the payload and Encode serializes it again; both calls must produce
        // identical bytes, or the token carries a signature over different data.
        var sig = Sign(payload, privateKey);
        return LicenseTokenCodec.Encode(payload, sig);
    }

    /// <summary>
    /// Verifies a signature over canonical payload bytes using a P-256 public
    /// key. Returns true on successful signature verification.
    /// </summary>
    public static bool Verify(byte[] canonicalPayload, byte[] signature, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(canonicalPayload);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(publicKey);
        // Malformed signature or key input can throw here rather than return false; either way the
        // caller sees a plain verification failure.
        try
        {
            return publicKey.VerifyData(
                canonicalPayload,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an <see cref="ECDsa"/> for P-256 verification from a
    /// base64-encoded SubjectPublicKeyInfo blob (the SPKI-DER form).
    /// </summary>
    public static ECDsa LoadPublicKey(string spkiBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spkiBase64);
        // The curve comes from the imported SPKI, not from Create(); the caller owns the returned
        // instance and must dispose it.
        var ec = ECDsa.Create();
        // Standard base64 only (with '+', '/', padding), unlike the base64url used in tokens; bad
        // input throws FormatException.
        var bytes = Convert.FromBase64String(spkiBase64);
        // If the import throws, the ECDsa created above is not disposed.
        ec.ImportSubjectPublicKeyInfo(bytes, out _);
        return ec;
    }
}

/// <summary>
/// Runtime verifier. Holds only the embedded public key (no private material
/// ever ships). Implements <see cref="ILicenseValidator"/>.
/// </summary>
public sealed class EcdsaLicenseValidator : ILicenseValidator, IDisposable
{
    private readonly ECDsa _publicKey;

    public EcdsaLicenseValidator(string spkiBase64)
    {
        // A bad key string throws here, so a validator never exists without a usable key.
        _publicKey = EcdsaLicenseSigner.LoadPublicKey(spkiBase64);
    }

    public void Dispose() => _publicKey.Dispose();

    public LicenseValidationResult Validate(string licenseToken)
    {
        // TryDecode has already parsed the JSON, so parse failures are reported as malformed
        // before the signature is checked.
        if (!LicenseTokenCodec.TryDecode(licenseToken, out var payload, out var bytes, out var sig, out var error))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.MalformedFormat,
                error ?? "Could not decode token.");
        }

        // Defensive; a true return from TryDecode always sets all three.
        if (payload is null || bytes is null || sig is null)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.MalformedFormat,
                "Token decoded incompletely.");
        }

        // Signature must verify over the canonical payload bytes BEFORE any
        // claim-based checks. A tampered payload should look like a tampered
        // signature, never like a license that "just happens" to be expired.
        if (!EcdsaLicenseSigner.Verify(bytes, sig, _publicKey))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.SignatureInvalid,
                "Signature did not verify against the embedded public key.");
        }

        // Schema-version drift first — refuse to revalidate a v2 payload with
        // v1 semantics, whatever else is true. A signed v2 token may carry
        // required fields the v1 verifier doesn't know about, so enforcing
        // v1 rules against it is meaningless.
        if (payload.LicenseSchemaVersion < 1
            || payload.LicenseSchemaVersion > 1)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.WrongLicenseSchemaVersion,
                $"License schema version {payload.LicenseSchemaVersion} not supported (this build accepts 1-1).",
                payload.LicenseId);
        }

        // Product must be "Nest" — defends against a Nest verifier being fed a
        // license issued for some other product.
        if (!string.Equals(payload.Product, "Nest", StringComparison.Ordinal))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.ProductMismatch,
                $"License is for product '{payload.Product}', not 'Nest'.",
                payload.LicenseId);
        }

        if (payload.MajorVersion != 1)
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.WrongMajorVersion,
                $"License is for major version {payload.MajorVersion}; this build needs 1.",
                payload.LicenseId);
        }

        // The edition comparison depends on how SupportedEditions compares strings; it is not
        // forced to ordinal here.
        if (!LicenseConstants.SupportedEditions.Contains(payload.Edition))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.UnsupportedEdition,
                $"Edition '{payload.Edition}' is not recognized by this build.",
                payload.LicenseId);
        }

        // Checked last, so a token that fails an earlier check never reaches this one; empty
        // strings still serialize and sign, so the issuer does not reject them.
        if (string.IsNullOrWhiteSpace(payload.LicenseId)
            || string.IsNullOrWhiteSpace(payload.LicenseKind))
        {
            return LicenseValidationResult.Fail(
                LicenseValidationFailureReason.InvalidClaim,
                "License is missing licenseId or licenseKind.");
        }

        return LicenseValidationResult.Success(payload);
    }
}
