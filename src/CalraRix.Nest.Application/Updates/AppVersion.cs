namespace CalraRix.Nest.Application.Updates;

/// <summary>
/// A small orderable version value — "1.2.4" parsed into numeric parts. Hand-rolled
/// rather than using <c>System.Version</c> so that comparison treats a missing part
/// as zero; it always prints back as "major.minor.patch".
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    /// <summary>
    /// Parses "major.minor.patch". Accepts one to four dot-separated parts (a fourth part
    /// is ignored); anything else (a tag suffix, letters, an empty string) returns false
    /// rather than throwing — callers treat an unparseable version string as "can't tell"
    /// rather than "error".
    /// </summary>
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string[] parts = text.Trim().Split('.');
        // Split always yields at least one element, so only the upper bound matters: "1.2.3.4.5"
        // is rejected, while a fourth part passes this check and is never read.
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        // Missing parts count as zero, so "2" parses as 2.0.0 and compares equal to "2.0.0".
        if (!TryParseSegment(parts, 0, out int major) ||
            !TryParseSegment(parts, 1, out int minor) ||
            !TryParseSegment(parts, 2, out int patch))
        {
            return false;
        }

        version = new AppVersion(major, minor, patch);
        return true;
    }

    private static bool TryParseSegment(string[] parts, int index, out int value)
    {
        // Only parts past the end become zero; an empty part such as in "1..2" still fails.
        if (index >= parts.Length)
        {
            value = 0;
            return true;
        }

        // Don't allow "+1" or whitespace-padded segments — version strings we publish
        // ourselves are plain decimal, so anything else is a malformed/hostile input.
        return int.TryParse(parts[index], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <inheritdoc />
    public int CompareTo(AppVersion other)
    {
        // Numeric comparison, field by field, so 1.10.0 sorts above 1.9.9, unlike a string
        // comparison.
        int major = Major.CompareTo(other.Major);
        if (major != 0) return major;
        int minor = Minor.CompareTo(other.Minor);
        if (minor != 0) return minor;
        return Patch.CompareTo(other.Patch);
    }

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
