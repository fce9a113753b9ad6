/*
 * These tests cover the licence token format and its signature checks. A token issued by
 * TestPolicy must decode to its payload and its canonical bytes and verify against the public key.
 * Malformed strings must fail to decode with an error. EcdsaLicenseValidator must accept a token
 * that fits the policy and give a specific failure reason for payloads outside the policy, for a
 * swapped payload part and for a token from another key.
 */
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;

namespace CalraRix.Licensing.Tests;

public class TokenTests
{
    [Fact]
    public void IssuedTokenDecodesAndVerifiesAgainstThePublicKey()
    {
        using var policy = new TestPolicy();
        var payload = TestPolicy.Payload();

        var token = policy.Issue(payload);

        Assert.True(LicenseTokenCodec.TryDecode(token, out var decoded, out var bytes, out var signature, out var error), error);
        Assert.Equal(payload, decoded);
        // The decoded bytes equal the canonical serialization of the payload. These are the bytes
        // the signature is checked against.
        Assert.Equal(LicenseTokenCodec.SerializeCanonical(payload), bytes);
        using var publicKey = EcdsaLicenseSigner.LoadPublicKey(policy.PublicKeySpkiBase64);
        Assert.True(EcdsaLicenseSigner.Verify(bytes!, signature!, publicKey));
        // Signing the payload directly verifies over the same bytes, so Sign works on the
        // canonical form.
        Assert.True(EcdsaLicenseSigner.Verify(bytes!, EcdsaLicenseSigner.Sign(payload, policy.PrivateKey), publicKey));
        // A signature that is only three zero bytes returns false rather than throwing.
        Assert.False(EcdsaLicenseSigner.Verify(bytes!, new byte[3], publicKey));
    }

    /// <summary>
    /// The rows are an empty token, a token with no dot, an empty payload part, three parts,
    /// characters outside base64url, and one made only of base64url characters that still must not
    /// decode.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("nodot")]
    [InlineData(".sig")]
    [InlineData("a.b.c")]
    [InlineData("!!!.???")]
    [InlineData("e30.AAAA")]
    public void MalformedTokensDoNotDecode(string token)
    {
        Assert.False(LicenseTokenCodec.TryDecode(token, out var payload, out _, out _, out var error));
        Assert.Null(payload);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void ValidatorAcceptsAValidToken()
    {
        using var policy = new TestPolicy();
        using var validator = new EcdsaLicenseValidator(policy);

        var result = validator.Validate(policy.Issue(TestPolicy.Payload()));

        Assert.True(result.IsValid);
        Assert.Equal("LIC-1", result.Payload!.LicenseId);
        Assert.Null(result.Failure);
    }

    /// <summary>
    /// Each row breaks one rule of TestPolicy. Schema 3 is above the maximum of 2, the product name
    /// is wrong, major 1 is not the current 2, "Gold" is not a supported edition, and a whitespace
    /// kind counts as missing.
    /// </summary>
    [Theory]
    [InlineData(3, "TestProduct", "Standard", 2, "Perpetual", "LIC-1", LicenseValidationFailureReason.UnsupportedSchemaVersion)]
    [InlineData(1, "OtherProduct", "Standard", 2, "Perpetual", "LIC-1", LicenseValidationFailureReason.WrongProduct)]
    [InlineData(1, "TestProduct", "Standard", 1, "Perpetual", "LIC-1", LicenseValidationFailureReason.WrongMajorVersion)]
    [InlineData(1, "TestProduct", "Gold", 2, "Perpetual", "LIC-1", LicenseValidationFailureReason.UnsupportedEdition)]
    [InlineData(1, "TestProduct", "Standard", 2, " ", "LIC-1", LicenseValidationFailureReason.MissingRequiredField)]
    public void ValidatorRejectsSignedPayloadsOutsideThePolicy(
        int schema, string product, string edition, int major, string kind, string id, LicenseValidationFailureReason reason)
    {
        using var policy = new TestPolicy();
        using var validator = new EcdsaLicenseValidator(policy);

        var result = validator.Validate(policy.Issue(TestPolicy.Payload(schema, product, edition, major, kind, id)));

        Assert.False(result.IsValid);
        // On any failure the payload is withheld, even though the token is signed correctly.
        Assert.Null(result.Payload);
        Assert.Equal(reason, result.Failure!.Reason);
    }

    [Fact]
    public void ValidatorRejectsTamperedAndMalformedTokens()
    {
        using var policy = new TestPolicy();
        using var other = new TestPolicy();
        using var validator = new EcdsaLicenseValidator(policy);
        var token = policy.Issue(TestPolicy.Payload());
        var otherPayload = LicenseTokenCodec.Base64UrlEncode(LicenseTokenCodec.SerializeCanonical(TestPolicy.Payload(id: "LIC-2")));
        // The payload part is taken from a different licence and joined to the original signature
        // part, from the dot onward. The signature no longer matches, and the result is
        // SignatureInvalid rather than Malformed.
        var swapped = otherPayload + token[token.IndexOf('.')..];

        Assert.Equal(LicenseValidationFailureReason.SignatureInvalid, validator.Validate(swapped).Failure!.Reason);
        Assert.Equal(LicenseValidationFailureReason.SignatureInvalid, validator.Validate(other.Issue(TestPolicy.Payload())).Failure!.Reason);
        Assert.Equal(LicenseValidationFailureReason.Malformed, validator.Validate("garbage").Failure!.Reason);
    }
}
