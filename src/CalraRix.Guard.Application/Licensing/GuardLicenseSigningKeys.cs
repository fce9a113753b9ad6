namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// The ECDSA P-256 public keys this build verifies Guard licenses against, in
/// X.509 SPKI DER encoding (Base64).
/// </summary>
public static class GuardLicenseSigningKeys
{
    /// <summary>Development signing key.</summary>
    public const string DevPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuufMHfmDRQZJc98Jc3s3ajU87qq9bdaOto3RRJO+lDpb37aD/xwbOSqnE6gna9xoJorZgIbyBaVA6KsZJyE4Tw==";

    /// <summary>Production signing key.</summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfX1tNxIWesVh1QwUYVJ+i/V9iZcbGCGZxkQN8IM/kzUy2bIOFrSU/5q/juf3VPPYnnr33wxSXTgXLK6XPbOx9A==";

    /// <summary>The key this build actually verifies against.</summary>
    public static readonly string CurrentPublicKeySpkiBase64 = ProductionPublicKeySpkiBase64;
    /// <summary>
    /// True because CurrentPublicKeySpkiBase64 is set to the production key just above; the two
    /// must be changed together.
    /// </summary>
    public static readonly bool IsProductionKey = true;
}
