namespace CalraRix.Protection.Core.Storage;

public static class ArchiveCompatibility
{
    /// <summary>
    /// Verifies the archive descriptor is a format this build can read — the right product format, and a format version
    /// Guard understands. A newer (or unrecognizable) version is refused outright and reported as "needs a newer
    /// version" rather than being read best-effort.
    /// A null descriptor — the descriptor is genuinely missing — is left for the command code to report as damage.
    /// </summary>
    public static void EnsureReadable(ArchiveDescriptor? descriptor)
    {
        // A missing descriptor passes here on purpose; the caller reports it as damage, so
        // throwing would mislabel it as unsupported.
        if (descriptor is null)
        {
            return;
        }

        // Ordinal comparison, so a format name that differs only in case is refused.
        if (!string.Equals(descriptor.Format, ArchiveFormat.FormatName, StringComparison.Ordinal))
        {
            throw new UnsupportedArchiveException(
                $"This folder is not an CalraRix protection archive (format '{descriptor.Format ?? "unspecified"}').");
        }

        // Checked before the general mismatch so a future version gets the "update Guard" message
        // instead of a generic refusal.
        if (descriptor.ArchiveFormatVersion > ArchiveFormat.ArchiveFormatVersion)
        {
            throw new UnsupportedArchiveException(
                $"This archive was written in a newer format (version {descriptor.ArchiveFormatVersion}) than this " +
                "version of Guard understands (version 1). Update Guard to open it.");
        }

        // Catches a null version (lifted comparison above is false) and zero or negative values;
        // only exactly 1 passes.
        if (descriptor.ArchiveFormatVersion != ArchiveFormat.ArchiveFormatVersion)
        {
            throw new UnsupportedArchiveException(
                $"This archive's format version ({descriptor.ArchiveFormatVersion?.ToString() ?? "unspecified"}) is not one " +
                "this version of Guard understands (expected version 1).");
        }
    }
}

/// <summary>Thrown when the archive is not of a format or format version this build can read.</summary>
public sealed class UnsupportedArchiveException : Exception
{
    public UnsupportedArchiveException(string message) : base(message) { }
}

/// <summary>A manifest or archive failed integrity validation.</summary>
public sealed class DamagedArchiveException : Exception
{
    public DamagedArchiveException(string message) : base(message) { }
}

/// <summary>
/// Thrown when an operation cannot acquire the archive lock because another operation holds it.
/// </summary>
public sealed class ArchiveLockedException : Exception
{
    /// <summary>The archive root whose lock could not be acquired.</summary>
    public string ArchiveRoot { get; }

    /// <summary>
    /// The inner exception, when given, keeps the original lock failure for diagnosis while the
    /// message names only the root.
    /// </summary>
    public ArchiveLockedException(string archiveRoot, Exception? inner = null)
        : base($"The archive is busy with another operation: '{archiveRoot}'.", inner)
    {
        ArchiveRoot = archiveRoot;
    }
}
