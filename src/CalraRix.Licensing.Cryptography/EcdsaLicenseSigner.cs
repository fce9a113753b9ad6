using System.Security.Cryptography;
using CalraRix.Licensing.Core;

namespace CalraRix.Licensing.Cryptography;

/// <summary>
/// Signs and verifies <see cref="LicensePayload"/> tokens with ECDSA + SHA-256.
/// </summary>
public static class EcdsaLicenseSigner
{
    /// <summary>
    /// Returns raw signature (IEEE P1363 r||s layout) over <see cref="LicenseTokenCodec.SerializeCanonical(LicensePayload)"/>.
    /// </summary>
    public static byte[] Sign(LicensePayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);

        // The signature covers exactly these canonical bytes, so any change to field order,
        // formatting or optional-field handling in SerializeCanonical invalidates every token
        // issued before it.
        var canonical = LicenseTokenCodec.SerializeCanonical(payload);
        // P1363 gives a fixed-length r||s signature rather than DER, and Verify must use the same
        // format or every check returns false.
        return privateKey.SignData(
            canonical,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Convenience: produces the full "payloadBase64url.signatureBase64url" token string.
    /// </summary>
    public static string Issue(LicensePayload payload, ECDsa privateKey)
    {
        // The payload is serialized twice, once here for signing and once in Encode, so both calls
        // must produce identical bytes.
        var signature = Sign(payload, privateKey);
        return LicenseTokenCodec.Encode(payload, signature);
    }

    /// <summary>
    /// Verifies the signature. Returns false (does not throw) on signature failure.
    /// </summary>
    public static bool Verify(byte[] canonicalPayload, byte[] signature, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(canonicalPayload);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(publicKey);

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
            // A malformed signature, such as one of the wrong length, surfaces as a failed check
            // instead of an exception, so callers see one outcome for every bad signature.
            return false;
        }
    }

    /// <summary>
    /// Loads an ECDsa public key from a base64-encoded SubjectPublicKeyInfo (DER) blob.
    /// </summary>
    public static ECDsa LoadPublicKey(string spkiBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spkiBase64);
        var ecdsa = ECDsa.Create();
        // Base64 errors throw FormatException and bad key data throws CryptographicException; the
        // key returned here is owned by the caller.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return ecdsa;
    }
}
