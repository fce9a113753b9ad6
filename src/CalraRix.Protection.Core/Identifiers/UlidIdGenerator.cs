using System.Security.Cryptography;

namespace CalraRix.Protection.Core.Identifiers;

/// <summary>
/// Production <see cref="IIdGenerator"/>. It produces 128-bit ULIDs: Crockford base32,
/// 26 chars, and lexicographically sortable by time.
///
/// Layout: a 48-bit big-endian Unix millisecond timestamp followed by 80 random bits.
/// <c>RandomNumberGenerator.Fill</c> is OS-backed and needs no seeding or disposal.
/// </summary>
public sealed class UlidIdGenerator : IIdGenerator
{
    private readonly TimeProvider _timeProvider;

    public UlidIdGenerator(TimeProvider? timeProvider = null)
    {
        // With null the system clock is used. A fixed TimeProvider gives repeatable timestamps.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string NewId()
    {
        // Ids from the same millisecond share their first 10 characters, and their order among
        // themselves is random.
        long timestampMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // 10 bytes = 80 random bits, the exact length Ulid.Encode demands. Any other length
        // throws.
        Span<byte> randomness = stackalloc byte[10];
        RandomNumberGenerator.Fill(randomness);
        return Ulid.Encode(timestampMs, randomness);
    }
}
