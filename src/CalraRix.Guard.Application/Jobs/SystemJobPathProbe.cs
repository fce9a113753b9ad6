/*
 * Answers filesystem questions for job validation against the real disk. The write test creates
 * the folder if needed, writes and deletes a randomly named empty probe file, then removes the
 * folder again if this call created it and it is empty. Drive roots and a fixed set of special
 * system folders count as protected locations. An exception inside either test makes it return
 * false.
 */
namespace CalraRix.Guard.Application.Jobs;

/// <summary>
/// <see cref="IJobPathProbe"/> backed by the real filesystem.
/// </summary>
public sealed class SystemJobPathProbe : IJobPathProbe
{
    public static readonly SystemJobPathProbe Instance = new();

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    public bool CanCreateOrWrite(string path)
    {
        try
        {
            var existed = Directory.Exists(path);
            // An existing folder is left in place, so only folders this call created are later
            // removed.
            Directory.CreateDirectory(path);

            var probe = Path.Combine(path, $".guard-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);

            if (!existed)
            {
                // The folder is removed only if it is still empty.
                TryRemoveEmpty(path);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool IsProtectedSystemLocation(string path)
    {
        string full;
        try
        {
            // Trailing separators are trimmed so that "C:\Windows\" and "C:\Windows" compare
            // alike.
            full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception)
        {
            return false;
        }

        // A drive root such as "C:\" trims to "C:" (length 2), so it counts as a whole drive.
        if (full.Length <= 3 && full.Contains(':'))
        {
            return true;
        }

        foreach (var special in new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
        })
        {
            var root = Environment.GetFolderPath(special);
            // An empty result means this platform has no such folder, so that entry is skipped.
            if (root.Length > 0 && IsSameOrInside(full, root))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsSameOrInside(string candidate, string root)
    {
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The separator check keeps "C:\Program Files Extra" from counting as inside "C:\Program
        // Files", because the character at index root.Length is a space.
        return candidate.Length > root.Length
               && candidate[root.Length] == Path.DirectorySeparatorChar
               && candidate.AsSpan(0, root.Length).Equals(root, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryRemoveEmpty(string path)
    {
        try
        {
            if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
            {
                Directory.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
