namespace CalraRix.Protection.Core.Identifiers;

/// <summary>
/// Validation for identifiers read out of archive metadata, such as job ids, package ids
/// and snapshot ids. They become NAMES OF FOLDERS AND FILES under the restore target, so
/// "what is valid" is decided here once instead of at every call site.
///
/// RULE: letters, digits, `-` and `_` only, 1..<see cref="MaxLength"/> characters, and not
/// a Windows reserved device name. ULIDs pass naturally.
/// </summary>
public static class ArchiveIdentifier
{
    public const int MaxLength = 64;

    public static bool IsValid(string? value)
    {
        // Null and "" fail here. Checking the length first rejects an overlong value without
        // scanning its characters.
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength)
            return false;

        foreach (char ch in value)
        {
            // Explicit ASCII ranges, because char.IsLetterOrDigit would also admit non-ASCII
            // letters and digits.
            bool allowed = ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';
            if (!allowed) return false;
        }

        // Runs last. The device-name check relies on the value already being 1..64 plain ASCII
        // characters.
        return !IsReservedDeviceName(value);
    }

    /// <summary>Returns <paramref name="value"/> when valid, otherwise throws.</summary>
    public static string Require(string? value)
    {
        if (!IsValid(value))
            throw new UnsafeArchiveIdentifierException(value ?? "<null>");
        // IsValid returned true, so value is non-null here. The ! only satisfies the nullability
        // analysis.
        return value!;
    }

    /// <summary>
    /// A valid id is 1..<see cref="MaxLength"/> chars of [A-Za-z0-9_-]. The only NTFS trap
    /// left is the reserved device names: `CON`, `PRN`, `AUX`, `NUL`, and `COM` or `LPT`
    /// followed by one digit. The comparisons use spans, so the check does not allocate.
    /// </summary>
    private static bool IsReservedDeviceName(string value)
    {
        int len = value.Length;
        // Only 3- or 4-character names can match. For example, "CONX" has length 4 but is not COM
        // or LPT, so it is allowed.
        if (len is < 3 or > 4)
            return false;

        if (len == 3)
        {
            return EqualsIgnoreCase(value.AsSpan(), "CON")
                || EqualsIgnoreCase(value.AsSpan(), "PRN")
                || EqualsIgnoreCase(value.AsSpan(), "AUX")
                || EqualsIgnoreCase(value.AsSpan(), "NUL");
        }

        // COM0..9 / LPT0..9. No trim happens: the filtered
        // characters were already rejected by IsValid.
        var head = value.AsSpan(0, 3);
        // value[3] exists because len is 4 here. For example, "lpt1" and "COM0" are reserved,
        // while "COMA" and "LPTX" are not.
        return (EqualsIgnoreCase(head, "COM") || EqualsIgnoreCase(head, "LPT"))
            && value[3] is >= '0' and <= '9';
    }

    internal static bool EqualsIgnoreCase(ReadOnlySpan<char> value, string name)
        => value.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// An archive identifier failed validation.
/// </summary>
public sealed class UnsafeArchiveIdentifierException : Exception
{
    public UnsafeArchiveIdentifierException(string value) : base(
        $"'{value}' is not a valid Guard identifier. The archive metadata is damaged or was " +
        "edited outside Guard; identifiers become folder names and must be plain, unqualified names.")
    { }
}
