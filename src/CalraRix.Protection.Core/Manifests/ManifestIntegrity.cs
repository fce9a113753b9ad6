/*
 * Checks manifest bytes by hashing them and comparing the result with a digest string kept in a
 * stored hash file.
 */
namespace CalraRix.Protection.Core.Manifests;

using System;
using CalraRix.Protection.Core.Hashing;
using CalraRix.Protection.Core.Storage;

/// <summary>Verifies a manifest file against its stored SHA-256 digest.</summary>
public static class ManifestIntegrity
{
    /// <summary>
    /// A null hash file returns false; the comparison ignores letter case, so a digest stored in
    /// uppercase hex still matches.
    /// </summary>
    public static bool HashMatches(byte[] manifestBytes, ManifestHashFile storedHash)
        => storedHash is not null
           && string.Equals(storedHash.Digest, Sha256.ComputeHex(manifestBytes), StringComparison.OrdinalIgnoreCase);
}
