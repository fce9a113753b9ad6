/*
 * Tests whether two paths name the same location or one lies strictly within the other, comparing
 * full paths by ordinal rules and ignoring case.
 */
namespace CalraRix.Protection.Core.Paths;

public static class PathNesting
{
    private static string WithTrailingSeparator(string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator makes prefix tests match whole components, so "C:\data\" is not a
        // prefix of "C:\database\".
        return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
    }

    public static bool IsSameLocation(string a, string b) =>
        string.Equals(WithTrailingSeparator(a), WithTrailingSeparator(b), StringComparison.OrdinalIgnoreCase);

    public static bool IsInside(string inner, string outer)
    {
        var innerFull = WithTrailingSeparator(inner);
        var outerFull = WithTrailingSeparator(outer);
        return !string.Equals(innerFull, outerFull, StringComparison.OrdinalIgnoreCase) &&
               innerFull.StartsWith(outerFull, StringComparison.OrdinalIgnoreCase);
    }
}
