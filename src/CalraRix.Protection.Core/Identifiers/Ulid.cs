namespace CalraRix.Protection.Core.Identifiers;

/// <summary>
/// ULID encoding (https://github.com/ulid/spec): 128 bits = 48-bit millisecond Unix
/// timestamp (big-endian) + 80 bits of randomness, Crockford base32 → 26 chars.
/// Lexicographic order of the string form equals chronological order, which is the entire
/// reason it is used over a v4 UUID for ids that name on-disk archive folders.
/// </summary>
public static class Ulid
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford: no I, L, O, U

    /// <summary>Encodes a timestamp and 10 bytes of randomness into a 26-character ULID.</summary>
    public static string Encode(long timestampMs, ReadOnlySpan<byte> randomness)
    {
        if (randomness.Length != 10)
            throw new ArgumentException("ULID randomness must be exactly 10 bytes.", nameof(randomness));

        Span<byte> bytes = stackalloc byte[16];
        // Only the low 48 bits of timestampMs survive the shifts and byte casts. Higher bits are
        // dropped.
        bytes[0] = (byte)(timestampMs >> 40);
        bytes[1] = (byte)(timestampMs >> 32);
        bytes[2] = (byte)(timestampMs >> 24);
        bytes[3] = (byte)(timestampMs >> 16);
        bytes[4] = (byte)(timestampMs >> 8);
        bytes[5] = (byte)timestampMs;
        randomness.CopyTo(bytes.Slice(6));

        // 16 bytes = 128 bits = exactly 26 five-bit groups; the first group's two high bits pad out zero.
        Span<char> result = stackalloc char[26];
        for (int i = 0; i < 26; i++)
        {
            // For example, i=0 covers bits -2..2 (two zero pads, then bits 0..2), i=1 covers bits
            // 3..7, and i=25 covers bits 123..127. 26*5 = 130 = 128 + 2.
            int bitOffset = (i * 5) - 2; // negative at i == 0 (the 2 leading pad bits)
            int value = 0;
            for (int bit = 0; bit < 5; bit++)
            {
                int absoluteBit = bitOffset + bit;
                int bitValue = 0;
                if (absoluteBit is >= 0 and < 128)
                {
                    int byteIndex  = absoluteBit / 8;
                    int bitInByte  = 7 - (absoluteBit % 8); // MSB-first, matching ULID's left-to-right layout
                    bitValue = (bytes[byteIndex] >> bitInByte) & 1;
                }
                // Bits are shifted in most significant first, so the result is 0..31. The first
                // character is at most 7, because its top two bits are padding.
                value = (value << 1) | bitValue;
            }
            // value is always 0..31, so it stays within the 32-character alphabet.
            result[i] = Alphabet[value];
        }

        return new string(result);
    }
}
