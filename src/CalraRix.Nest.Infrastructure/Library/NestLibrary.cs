/*
 * Turns one root folder into the fixed paths of a library and creates those folders on demand. The
 * root is resolved to a full path once, and every other path is derived from it, so all members
 * agree on one location.
 */
using CalraRix.Nest.Application.Library;

namespace CalraRix.Nest.Infrastructure.Library;

/// <summary>
/// A library folder on disk: nest.db, <c>files/</c> and <c>thumbnails/</c> at its root, beside the
/// review folders Duplicates, Failed and Trash.
/// </summary>
public sealed class NestLibrary : INestLibrary
{
    public const string DatabaseFileName = "nest.db";
    public const string FilesFolderName = "files";
    public const string ThumbnailsFolderName = "thumbnails";

    /// <summary>
    /// A relative root is resolved against the current directory at construction, so later changes
    /// to the current directory do not move the library.
    /// </summary>
    public NestLibrary(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        RootPath = Path.GetFullPath(rootPath);
    }

    public string RootPath { get; }

    public string DuplicatesPath => Path.Combine(RootPath, "Duplicates");

    public string FailedPath => Path.Combine(RootPath, "Failed");

    public string TrashPath => Path.Combine(RootPath, "Trash");

    public string DatabasePath => Path.Combine(RootPath, DatabaseFileName);

    /// <summary>
    /// CreateDirectory does nothing for a folder that exists, so calling this again is harmless.
    /// Cancellation is checked between folders, and folders made before it stay.
    /// </summary>
    public Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        foreach (var folder in new[] { RootPath, DuplicatesPath, FailedPath, TrashPath,
                     Path.Combine(RootPath, FilesFolderName), Path.Combine(RootPath, ThumbnailsFolderName) })
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(folder);
        }

        return Task.CompletedTask;
    }
}
