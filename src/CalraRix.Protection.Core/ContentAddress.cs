/*
 * Maps a SHA-256 hash, given as 64 lowercase hex characters, to a relative object path spread over
 * two directory levels by its first four characters.
 */
namespace CalraRix.Protection.Core;

public static class ContentAddress
{
    public const int Sha256HexLength = 64;

    public static string ObjectRelativePath(string hashHex)
    {
        if (string.IsNullOrEmpty(hashHex))
        {
            throw new ArgumentException("Hash must be non-empty.", nameof(hashHex));
        }

        if (hashHex.Length != Sha256HexLength)
        {
            throw new ArgumentException(
                $"Expected a {Sha256HexLength}-character hex hash.",
                nameof(hashHex));
        }

        foreach (var character in hashHex)
        {
            var isLowerHex = character is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!isLowerHex)
            {
                throw new ArgumentException("Hash must be lowercase hexadecimal.", nameof(hashHex));
            }
        }

        // For a hash starting "ab12", the result is objects/ab/12/ followed by the full hash and
        // .bin.
        return $"objects/{hashHex[..2]}/{hashHex[2..4]}/{hashHex}.bin";
    }
}
