namespace CalraRix.Protection.Core.Paths;

/// <summary>
/// Resolves chains of links (symlinks, junctions) in a path to the physical location they point to.
/// </summary>
public static class PhysicalPath
{
    // Loop guard against cyclic link chains.
    private const int MaxHops = 32;

    /// <summary>
    /// Rebases <paramref name="path"/> onto its physical location by substituting the first
    /// (shallowest) linked component with its target, repeating until no further link is crossed
    /// or the hop limit is reached. Returns the path unchanged if it cannot be interpreted.
    /// </summary>
    public static string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }

        // Each pass rescans from the root, because a substituted target can itself contain links.
        // After MaxHops passes, the last partially resolved path is returned.
        for (var i = 0; i < MaxHops; i++)
        {
            if (!TrySubstituteFirstLink(full, out var substituted))
            {
                return full;
            }

            full = substituted;
        }

        return full;
    }

    private static bool TrySubstituteFirstLink(string fullPath, out string substituted)
    {
        substituted = fullPath;
        // Without a root there is no anchor to walk components from, so the path is left as is.
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        var parts = fullPath[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var i = 0; i < parts.Length; i++)
        {
            // Walking from the root outward makes the shallowest link win. The rest of the path is
            // then appended to its target.
            current = Path.Combine(current, parts[i]);
            var target = TryReadLinkTarget(current);
            if (target is null)
            {
                continue;
            }

            var remainder = parts[(i + 1)..];
            var unresolved = remainder.Length == 0
                ? target
                : Path.Combine([target, .. remainder]);
            try
            {
                substituted = Path.GetFullPath(unresolved);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }

            // A substitution that yields the same path counts as no progress. This ends the loop
            // instead of spending every hop.
            return !string.Equals(substituted, fullPath, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static string? TryReadLinkTarget(string path)
    {
        try
        {
            var dir = new DirectoryInfo(path);
            // Directories are checked first. A path that does not exist as either yields no
            // target.
            var target = dir.Exists
                ? dir.LinkTarget
                : new FileInfo(path) is { Exists: true } file
                    ? file.LinkTarget
                    : null;
            if (target is null)
            {
                return null;
            }

            // A relative link target is resolved against the link's parent directory, not the
            // current directory.
            return Path.IsPathFullyQualified(target)
                ? target
                : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
