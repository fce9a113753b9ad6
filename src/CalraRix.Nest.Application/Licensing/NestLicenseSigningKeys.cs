namespace CalraRix.Nest.Application.Licensing;

/// <summary>
/// Nest's embedded license-signing public keys: the dev key and the production key.
/// </summary>
public static class NestLicenseSigningKeys
{
    /// <summary>The dev keypair's public half.</summary>
    public const string DevPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzKdANRt/R7MdsWdwCHZw+wwF7Umoa44tpAjWy02hrWZJJT952aKZ3kjP7tHAGoLTfJ7V5I1O5gniYkXLRbelXQ==";

    /// <summary>The production keypair's public half.</summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDOKFMCLdr+LZpklgjshZn7H7mMEPdFbr3Jxb5zNvpqVqwtBDuUMszB4jNYNWD3mGz/CSv36ayE/BhHT0TQwUBQ==";

    /// <summary>
    /// The key currently embedded in shipped builds — the production key.
    /// </summary>
    public static readonly string CurrentPublicKeySpkiBase64 = ProductionPublicKeySpkiBase64;

    // Debug builds report a non-production key; release builds report the production key.
    #if DEBUG
        public static readonly bool IsProductionKey = false;
    #else
        public static readonly bool IsProductionKey = true;
    #endif
}
