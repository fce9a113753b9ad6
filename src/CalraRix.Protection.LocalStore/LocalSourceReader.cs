using CalraRix.Protection.Core.FileSystem;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// Reads source files defensively. All access is ordinary read-only open with share-read and
/// share-delete — never write-share, never sharing violation override.
/// </summary>
public sealed class LocalSourceReader : ISourceReader
{
    /// <summary>
    /// Null covers both a missing file and a stat that failed for I/O or access reasons; callers
    /// cannot tell them apart.
    /// </summary>
    public SourceFileState? TryGetState(string fullPath)
    {
        try
        {
            var info = new FileInfo(fullPath);
            // Length and last write time are read together from one FileInfo so the pair describes
            // a single observation.
            return info.Exists ? new SourceFileState(info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public SourceOpenResult Open(string fullPath)
    {
        try
        {
            // FileShare.Delete lets the owner delete or rename the file while it is read;
            // FileShare.Read lets other readers in but refuses writers.
            var stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return new SourceOpenResult(stream, null, null);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new SourceOpenResult(null, ScanIssue.AccessDenied, ex.Message);
        }
        catch (FileNotFoundException ex)
        {
            return new SourceOpenResult(null, ScanIssue.ReadError, ex.Message);
        }
        catch (DirectoryNotFoundException ex)
        {
            return new SourceOpenResult(null, ScanIssue.ReadError, ex.Message);
        }
        catch (IOException ex)
        {
            // A sharing violation (share-read/delete could not be granted by Windows) or the file
            // vanishing between enumeration and open both surface as IOException.
            return new SourceOpenResult(null, ScanIssue.ReadError, ex.Message);
        }
    }
}
