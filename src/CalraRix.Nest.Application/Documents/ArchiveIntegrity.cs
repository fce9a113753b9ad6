using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Integrity + safety primitives shared by Export and Import. Entries are copied with a byte cap
/// (<see cref="MaxEntryBytes"/>) and their SHA-256 can be recomputed and compared against the claimed
/// hash. Entry paths are checked by <see cref="IsSafeArchivePath"/> against zip-slip/absolute-path
/// entries, the manifest schema by <see cref="EnsureRecognisedSchema"/> (rejects a foreign/other-version
/// pack up front, distinguished from corruption), and <see cref="MaxDocumentCount"/> caps the
/// manifest-declared entry count against a zip-bomb.
/// </summary>
internal static class ArchiveIntegrity
{
    /// <summary>
    /// Any schema starting with this prefix counts as a Nest manifest; SupportedSchema is the only
    /// exact value that is accepted.
    /// </summary>
    internal const string SchemaPrefix = "albedo-nest-export/";
    internal const string SupportedSchema = "albedo-nest-export/v1";

    /// <summary>Largest single entry (document/thumbnail/manifest/extracted-text JSON) accepted on
    /// read — 2 GB.</summary>
    public const long MaxEntryBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Upper bound on the manifest-declared document count before we allocate state for
    /// it — a hostile/garbage manifest can declare an absurd count (zip-bomb-adjacent allocation
    /// DoS).</summary>
    public const int MaxDocumentCount = 100_000;

    /// <summary>Throws <see cref="NotANestArchiveException"/> if <paramref name="schema"/> isn't an
    /// accepted Nest export schema: either not Nest-shaped at all (<see
    /// cref="NotANestArchiveReason.UnrecognisedSchema"/>) or a Nest-shaped but unsupported version
    /// (<see cref="NotANestArchiveReason.UnsupportedSchemaVersion"/>).</summary>
    public static void EnsureRecognisedSchema(string schema)
    {
        // A null schema becomes null here and, like an empty or all-whitespace one, is reported as
        // unrecognised. Surrounding whitespace is ignored for both checks.
        var trimmed = schema?.Trim();
        if (string.IsNullOrEmpty(trimmed) || !trimmed!.StartsWith(SchemaPrefix, StringComparison.Ordinal))
        {
            throw new NotANestArchiveException(NotANestArchiveReason.UnrecognisedSchema,
                "This file doesn't look like a Nest export — its manifest has no recognised schema.",
                null);
        }

        // Reached only for Nest-shaped values, so "albedo-nest-export/v2" or
        // "albedo-nest-export/V1" report a version mismatch, not a foreign file. The comparison is
        // ordinal and case-sensitive.
        if (!string.Equals(trimmed, SupportedSchema, StringComparison.Ordinal))
        {
            throw new NotANestArchiveException(NotANestArchiveReason.UnsupportedSchemaVersion,
                $"This archive was made by a different version of Nest (schema “{trimmed}”) and can't be imported by this version.",
                trimmed);
        }
    }

    /// <summary>
    /// True if <paramref name="archivePath"/> is a safe pack-member path to open: not rooted
    /// (absolute), contains no <c>..</c> segment, and no Windows drive colon. Rejecting these is the
    /// zip-slip defense for archive entries that a malicious pack could otherwise try to escape the
    /// pack folder with.
    /// </summary>
    public static bool IsSafeArchivePath(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            return false;
        }

        // Checked before Path.IsPathRooted because on non-Windows hosts "C:\x" is not rooted and
        // would otherwise pass. This rejects any colon, not just drive prefixes.
        if (archivePath.Contains(':'))
        {
            return false;
        }

        if (Path.IsPathRooted(archivePath))
        {
            return false;
        }

        // Backslashes become separators so that "\x" and "..\x" are caught even on hosts where
        // backslash is an ordinary character.
        var normalized = archivePath.Replace('\\', '/');
        if (normalized.StartsWith('/'))
        {
            return false;
        }

        // Only a segment that is exactly ".." is rejected. Names like "..." or "a..b" and empty
        // segments from "a//b" pass.
        foreach (var segment in normalized.Split('/'))
        {
            if (segment == "..")
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies <paramref name="source"/> into <paramref name="destination"/>, but throws <see
    /// cref="ArchiveEntryTooLargeException"/> as soon as the cumulative byte count exceeds
    /// <paramref name="maxBytes"/> — mid-stream, so an oversized/hostile entry is rejected without
    /// ever being written or read fully into memory.
    /// </summary>
    public static async Task CopyWithLimitAsync(Stream source, Stream destination, long maxBytes, CancellationToken cancellationToken = default)
    {
        // 81920 bytes keeps the buffer below the 85000-byte large-object-heap threshold.
        var buffer = new byte[81920];
        long total = 0L;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The limit is checked before writing, so the chunk that crosses it is never written.
            // An entry of exactly maxBytes passes. Earlier chunks may already be in the
            // destination when this throws.
            if (total > maxBytes)
            {
                throw new ArchiveEntryTooLargeException(maxBytes);
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Computes the lowercase-hex SHA-256 of the file at <paramref name="filePath"/>.</summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Produces 64 lowercase hex characters; HashMatches compares without regard to case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>True if <paramref name="actualHash"/> equals <paramref name="claimedHash"/> (case-insensitively).</summary>
    public static bool HashMatches(string actualHash, string claimedHash)
        => !string.IsNullOrEmpty(claimedHash) && string.Equals(actualHash, claimedHash, StringComparison.OrdinalIgnoreCase);
}
