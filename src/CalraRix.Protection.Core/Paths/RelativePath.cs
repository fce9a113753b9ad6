/*
 * Normalize throws ArgumentException for any rejected input, and TryNormalize turns that into
 * false with an empty result, so callers can choose between an exception and a flag.
 */
namespace CalraRix.Protection.Core.Paths;

/// <summary>
/// Forward-slash, always-relative path inside a snapshot.
/// </summary>
public static class RelativePath
{
    /// <summary>
    /// Normalizes, rejecting anything that isn't a safe relative path. Backslashes are converted to
    /// forward slashes first, so rooted, drive, stream and traversal checks apply to either separator.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path must be non-empty.", nameof(path));
        }

        // Trimming happens after the replacement, so " a\b " becomes "a/b" and leading spaces
        // cannot hide a rooted slash.
        var slashed = path.Replace('\\', '/').Trim();

        if (slashed.StartsWith('/'))
        {
            throw new ArgumentException($"Path must be relative, not rooted: '{path}'.", nameof(path));
        }

        if (slashed.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ArgumentException($"UNC paths are not valid relative paths: '{path}'.", nameof(path));
        }

        // Any colon is rejected, which covers both "C:" drive prefixes and "file:stream"
        // separators wherever they appear.
        if (slashed.Contains(':'))
        {
            throw new ArgumentException($"Path must not contain a drive or stream separator: '{path}'.", nameof(path));
        }

        // Dropping empty entries collapses doubled and trailing slashes, so "a//b/" yields the
        // segments a and b.
        var segments = slashed.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cleaned = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                throw new ArgumentException($"Path must not contain traversal segments: '{path}'.", nameof(path));
            }

            cleaned.Add(segment);
        }

        // Inputs made only of dots and slashes, such as "./.", reach this point with no segments
        // left.
        if (cleaned.Count == 0)
        {
            throw new ArgumentException($"Path resolved to empty: '{path}'.", nameof(path));
        }

        return string.Join('/', cleaned);
    }

    public static bool TryNormalize(string path, out string normalized)
    {
        try
        {
            normalized = Normalize(path);
            return true;
        }
        catch (ArgumentException)
        {
            // The out value must be assigned on every return, and an empty string goes with false
            // to mark failure.
            normalized = string.Empty;
            return false;
        }
    }
}
