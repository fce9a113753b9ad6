namespace CalraRix.Nest.Licensing;

/// <summary>
/// Embedded Nest verifier public keys. Embedded plaintext (public material,
/// not secret).
///
/// Two keys live here:
/// <list type="bullet">
///   <item><see cref="DevPublicKeySpkiBase64"/> — verifier key for the
///         dev signing scheme, retained so dev licenses keep
///         verifying.</item>
///   <item><see cref="ProductionPublicKeySpkiBase64"/> — verifier key for
///         the production signing scheme.</item>
/// </list>
///
/// The active key is <see cref="CurrentPublicKeySpkiBase64"/>, which
/// is the production key.
/// </summary>
public static class LicenseSigningKeys
{
    /// <summary>
    /// P-256 uncompressed (SPKI-DER, base64) verifier public key for the
    /// dev / pre-production signing scheme.
    /// </summary>
    public const string DevPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzKdANRt/R7MdsWdwCHZw+wwF7Umoa44tpAjWy02hrWZJJT952aKZ3kjP7tHAGoLTfJ7V5I1O5gniYkXLRbelXQ==";

    /// <summary>
    /// P-256 uncompressed (SPKI-DER, base64) verifier public key for the
    /// production signing scheme.
    /// </summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDOKFMCLdr+LZpklgjshZn7H7mMEPdFbr3Jxb5zNvpqVqwtBDuUMszB4jNYNWD3mGz/CSv36ayE/BhHT0TQwUBQ==";

    /// <summary>
    /// Active verifier public key: the production key.
    /// </summary>
    public static readonly string CurrentPublicKeySpkiBase64 = ProductionPublicKeySpkiBase64;

    /// <summary>
    /// Must stay in step with CurrentPublicKeySpkiBase64; nothing derives it from that field.
    /// </summary>
    public static readonly bool IsProductionKey = true;
}
