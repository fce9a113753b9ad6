/*
 * Copies imported files into the library's files folder, named by document id, and returns their
 * relative path and size. It also turns those relative paths back into absolute ones for reading
 * and deleting. StoreAsync, OpenReadAsync and DeleteAsync resolve paths through
 * ResolveAbsolutePath against the full root captured at construction.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Library;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Managed copies under the library root as <c>files/{id}.{ext}</c>, the extension lower-cased from
/// the source file. Relative paths use <c>/</c> on every platform.
/// </summary>
public sealed class LocalDocumentStorage : IDocumentStorage
{
    private readonly string _rootPath;

    public LocalDocumentStorage(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _rootPath = Path.GetFullPath(rootPath);
    }

    public async Task<StoredDocumentFile> StoreAsync(
        DocumentId id,
        string sourceFilePath,
        DateTimeOffset importedAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        // Example: a source named Scan.PDF gives the document id followed by .pdf under the files
        // folder; a source with no extension gives the bare id.
        var relativePath = NestLibrary.FilesFolderName + "/" + id + Path.GetExtension(sourceFilePath).ToLowerInvariant();
        var target = ResolveAbsolutePath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // FileMode.CreateNew throws if a file already exists at the target, and that happens
        // before the try block, so an existing stored copy is neither overwritten nor deleted.
        await using (var source = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            try
            {
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A half-written copy is not left behind.
                await destination.DisposeAsync().ConfigureAwait(false);
                File.Delete(target);
                throw;
            }
        }

        // The size is read from disk after both streams are closed.
        return new StoredDocumentFile(relativePath, new FileInfo(target).Length);
    }

    public Task<Stream> OpenReadAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var path = ResolveAbsolutePath(relativePath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Stored file not found: {relativePath}", path);
        }

        return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));
    }

    public string ResolveAbsolutePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Forward slashes become the platform separator, and GetFullPath collapses any . or ..
        // segments.
        return Path.GetFullPath(Path.Combine(_rootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    public IReadOnlyList<string> EnumerateStoredRelativePaths()
    {
        var folder = Path.Combine(_rootPath, NestLibrary.FilesFolderName);
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        // Lists only files directly inside the files folder, in the same folder/name form
        // StoreAsync returns, so results can be compared with stored relative paths.
        return Directory.EnumerateFiles(folder)
            .Select(path => NestLibrary.FilesFolderName + "/" + Path.GetFileName(path))
            .ToList();
    }

    public Task DeleteAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        // File.Delete is a no-op for a missing file.
        File.Delete(ResolveAbsolutePath(relativePath));
        return Task.CompletedTask;
    }
}
