namespace CalraRix.Protection.Core.FileSystem;

/// <summary>
/// Restore target: each method validates its own write inside the root.
/// </summary>
public interface IRestoreTarget
{
    bool Exists(string fullPath);
    /// <summary>
    /// The root is passed in so the write can be checked to stay inside the destination.
    /// </summary>
    void EnsureDirectory(string directoryPath, string destinationRoot);
    Stream OpenWrite(string fullPath, string destinationRoot);
    /// <summary>
    /// Unlike EnsureDirectory and OpenWrite, this takes no destination root, so any root check must
    /// happen before it is called.
    /// </summary>
    void Move(string sourcePath, string destinationPath, bool overwrite);
    void Delete(string fullPath);
}

/// <summary>
/// Source file storage abstraction. Path validation, reparse/symlink handling,
/// read-only enforcement on the target and temp/rename behaviour all live behind this
/// interface so pipeline and restore can be tested fully in memory.
/// </summary>
public interface IScanFileSystem
{
    bool DirectoryExists(string path);
    DirectoryListing List(string directoryPath);
}

public interface ISourceReader
{
    /// <summary>
    /// Reads the file's current state so the caller can decide whether to open it.
    /// </summary>
    SourceFileState TryGetState(string fullPath);
    SourceOpenResult Open(string fullPath);
}

public enum ScanIssue
{
    AccessDenied,
    PathTooLong,
    ReadError,
    ReparseSkipped,
}
