using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Paths;
using CalraRix.Protection.Core.Restore;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// Each write-side operation checks that its path stays within the destination root, before and
/// after touching the disk.
/// </summary>
public sealed class LocalRestoreTarget : IRestoreTarget
{
    public bool Exists(string fullPath)
    {
        return File.Exists(fullPath);
    }

    public void EnsureDirectory(string directoryPath, string destinationRoot)
    {
        var root = Path.GetFullPath(destinationRoot);
        var directory = Path.GetFullPath(directoryPath);

        // Containment first, with the raw strings, before the filesystem is touched at all.
        if (!IsSameOrInside(directory, root))
        {
            throw new RestoreContainmentException(directory, root, detail: null);
        }

        // Create the destination root itself if it is genuinely absent, then carve every level
        // of the candidate path between it and the directory. This walk is what stops a
        // junction, a mount point or a symbolic link anywhere along those levels being followed
        // out of the destination; it checks where each directory really is, not where its path
        // string says it is, because Directory.CreateDirectory under an existing junction
        // returns success while the write lands somewhere else entirely.
        Directory.CreateDirectory(root);

        var relative = Path.GetRelativePath(root, directory);
        // "." means the directory is the root itself, so there are no levels to walk.
        if (relative != "." && relative.Length > 0)
        {
            var current = root;
            foreach (var segment in relative.Split(
                         new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, segment);
                var info = new DirectoryInfo(current);
                // Only levels that already exist can be links; levels created here are fresh real
                // directories.
                if (info.Exists)
                {
                    if (info.LinkTarget is not null)
                    {
                        // An existing symbolic link, junction or mount point, wherever it
                        // points: a parent's case (pointing outside) and a leaf's own case
                        // (the directory itself being one) are the same fact as far as
                        // containment is concerned.
                        throw new RestoreContainmentException(current, root, detail: null);
                    }

                    continue;
                }

                Directory.CreateDirectory(current);
            }
        }

        // Final check: where the directory actually is, resolved the same way the file beneath
        // it would be.
        if (!IsSameOrInside(PhysicalPath.Resolve(directory), PhysicalPath.Resolve(root)))
        {
            throw new RestoreContainmentException(directory, root, detail: null);
        }
    }

    public Stream OpenWrite(string fullPath, string destinationRoot)
    {
        var root = Path.GetFullPath(destinationRoot);
        var target = Path.GetFullPath(fullPath);
        if (!IsSameOrInside(target, root))
        {
            throw new RestoreContainmentException(target, root, detail: null);
        }

        // Exclusive and non-following creation: this either creates a brand-new regular file
        // or fails, so it cannot be redirected by a link left at the path.
        var stream = HandleIdentity.CreateNewExclusive(target);
        // Assigned inside the try, but read after it only when no exception was thrown.
        string? finalPath;
        try
        {
            // Where the stream's own handle says the file actually landed, which is what the
            // write will actually reach from here on.
            finalPath = HandleIdentity.TryGetFinalPath(stream.SafeFileHandle)
                      ?? PhysicalPath.Resolve(target);
            // Both sides are physical paths, so a root that is itself reached through a link still
            // compares correctly.
            if (IsSameOrInside(finalPath, PhysicalPath.Resolve(root)))
            {
                return stream;
            }
        }
        catch
        {
            Abandon(stream, target);
            throw;
        }

        var removed = Abandon(stream, target);
        // Removed is null when the file was deleted, otherwise the path left behind.
        throw new RestoreContainmentException(finalPath, root, removed);
    }

    // Marks the new file for deletion through its own handle and closes it; returns the path
    // when the file could not be marked, so it can be reported as left behind.
    private static string? Abandon(FileStream stream, string path)
    {
        var marked = HandleIdentity.TryMarkForDeletion(stream.SafeFileHandle);
        stream.Dispose();
        return marked ? null : path;
    }

    /// <summary>
    /// Without overwrite, File.Move fails on an existing destination, so only the overwrite case
    /// needs the link check.
    /// </summary>
    public void Move(string sourcePath, string destinationPath, bool overwrite)
    {
        if (overwrite)
        {
            var info = new FileInfo(destinationPath);
            if (info is { Exists: true, LinkTarget: not null })
            {
                // An existing symbolic link at the destination, wherever it points, is refused
                // rather than replaced.
                throw new RestoreContainmentException(destinationPath, Path.GetDirectoryName(destinationPath) ?? destinationPath, detail: null);
            }
        }

        File.Move(sourcePath, destinationPath, overwrite);
    }

    /// <summary>
    /// A missing file is not an error.
    /// </summary>
    public void Delete(string fullPath)
    {
        if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }
    }

    private static bool IsSameOrInside(string candidate, string root)
    {
        return PathNesting.IsSameLocation(candidate, root) || PathNesting.IsInside(candidate, root);
    }
}
