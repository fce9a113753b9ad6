namespace CalraRix.Protection.LocalStore;

public sealed partial class LocalArchiveStore
{
    /// <summary>
    /// True only for the archive lock file itself, compared by full path ignoring case.
    /// </summary>
    private bool IsGuardLockFile(string entryPath)
    {
        return File.Exists(entryPath)
            && string.Equals(Path.GetFullPath(entryPath), _paths.LockFile, StringComparison.OrdinalIgnoreCase);
    }
}
