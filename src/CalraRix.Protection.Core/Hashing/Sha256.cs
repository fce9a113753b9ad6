using System.Security.Cryptography;

namespace CalraRix.Protection.Core.Hashing;

/// <summary>
/// SHA-256 helpers that return lowercase hex. A hash produced here can be compared against
/// stored lowercase digests by plain string equality.
///
/// <para><b>Why <c>Convert.ToHexStringLower</c> instead of <c>Convert.ToHexString</c> +
/// <c>ToLowerInvariant</c>:</b> <c>ToHexString</c> is uppercase, and <c>ToLowerInvariant</c>
/// allocates an intermediate string that is immediately discarded.</para>
/// </summary>
public static class Sha256
{
    /// <summary>Lowercase hex SHA-256 of <paramref name="data"/>.</summary>
    public static string ComputeHex(byte[] data)
        => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Lowercase hex SHA-256 of everything remaining in <paramref name="stream"/>.
    /// Reads from the stream's current position to the end; does not rewind or dispose.
    /// </summary>
    public static string ComputeHex(Stream stream)
        => Convert.ToHexStringLower(SHA256.HashData(stream));

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/> and hashes the
    /// bytes in the same pass, so verification needs no second read of the file.
    ///
    /// Returns the lowercase hex SHA-256 and the byte count actually copied.
    ///
    /// <para><b>Caller contract:</b> this does NOT flush or close either stream. A caller
    /// comparing the returned hex against an expected digest MUST flush and dispose the
    /// destination before trusting a match. An unflushed buffer still compares equal here
    /// while the on-disk file is short.</para>
    /// </summary>
    public static (string Checksum, long BytesRead) CopyAndComputeHex(Stream source, Stream destination)
    {
        // Disposed by using, even when Read or Write throws.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // The buffer is rented instead of allocated on every call, which keeps the GC off the per-file path.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long total = 0;
            int read;
            // Rent may return more than 81920 bytes. Using buffer.Length works for any size. A
            // return of 0 ends the loop, and short reads are fine.
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The same `read` bytes are hashed and written, so the checksum covers exactly
                // what was handed to destination.
                incremental.AppendData(buffer, 0, read);
                destination.Write(buffer, 0, read);
                // Counts bytes from source's current position onward, which is not necessarily the
                // stream length.
                total += read;
            }

            // A 32-byte digest gives 64 lowercase hex characters.
            return (Convert.ToHexStringLower(incremental.GetHashAndReset()), total);
        }
        finally
        {
            // Runs on success and on failure. The buffer must not be touched after it is returned.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
