/*
 * Lists one directory for a scan and turns failures into ScanIssue codes instead of exceptions: a
 * listing that cannot be read returns only an issue, while an entry whose details cannot be read
 * is kept with its own issue.
 */
using CalraRix.Protection.Core.FileSystem;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalScanFileSystem : IScanFileSystem
{
    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public DirectoryListing List(string directoryPath)
    {
        FileSystemInfo[] infos;
        try
        {
            infos = new DirectoryInfo(directoryPath).GetFileSystemInfos();
        }
        catch (UnauthorizedAccessException exception)
        {
            return new DirectoryListing { Issue = ScanIssue.AccessDenied, IssueDetail = exception.Message };
        }
        catch (PathTooLongException exception)
        {
            return new DirectoryListing { Issue = ScanIssue.PathTooLong, IssueDetail = exception.Message };
        }
        catch (DirectoryNotFoundException exception)
        {
            // DirectoryNotFoundException and PathTooLongException derive from IOException, so they
            // must be caught before it; a vanished directory is reported as a plain read error.
            return new DirectoryListing { Issue = ScanIssue.ReadError, IssueDetail = exception.Message };
        }
        catch (IOException exception)
        {
            return new DirectoryListing { Issue = ScanIssue.ReadError, IssueDetail = exception.Message };
        }

        var entries = new List<FileSystemEntry>(infos.Length);
        foreach (var info in infos)
        {
            try
            {
                // Reading attributes or length can throw for a single entry; the catch below keeps
                // that entry as a ReadError rather than failing the whole listing.
                var attributes = info.Attributes;
                var isDirectory = (attributes & FileAttributes.Directory) != 0;
                // Reparse points are only flagged here, not resolved or followed.
                var isReparsePoint = (attributes & FileAttributes.ReparsePoint) != 0;
                entries.Add(new FileSystemEntry
                {
                    FullPath = info.FullName,
                    Name = info.Name,
                    IsDirectory = isDirectory,
                    IsReparsePoint = isReparsePoint,
                    Size = isDirectory ? 0 : (info is FileInfo file ? file.Length : 0),
                    LastWriteUtc = info.LastWriteTimeUtc,
                    Attributes = MapAttributes(attributes),
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed entry is recorded as a non-directory with no size, time or attributes
                // set.
                entries.Add(new FileSystemEntry
                {
                    FullPath = info.FullName,
                    Name = info.Name,
                    IsDirectory = false,
                    Issue = ScanIssue.ReadError,
                    IssueDetail = exception.Message,
                });
            }
        }

        return new DirectoryListing { Entries = entries };
    }

    /// <summary>
    /// Only three flags are mapped, in fixed order: ReadOnly|Hidden|Archive gives ["readonly",
    /// "hidden"]; every other flag is dropped.
    /// </summary>
    private static IReadOnlyList<string> MapAttributes(FileAttributes attributes)
    {
        var result = new List<string>(3);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            result.Add("readonly");
        }

        if ((attributes & FileAttributes.Hidden) != 0)
        {
            result.Add("hidden");
        }

        if ((attributes & FileAttributes.System) != 0)
        {
            result.Add("system");
        }

        return result;
    }
}
