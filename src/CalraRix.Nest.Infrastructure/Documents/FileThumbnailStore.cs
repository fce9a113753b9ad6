/*
 * Maps a document id to a JPEG path in the thumbnails folder under the full root path. Writes
 * create that folder on demand, FileMode.Create replaces any earlier thumbnail, and the caller
 * owns and disposes the returned stream.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Library;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>Thumbnail files at <c>&lt;root&gt;/thumbnails/&lt;id&gt;.jpg</c>.</summary>
public sealed class FileThumbnailStore : IThumbnailStore
{
    private readonly string _folder;

    public FileThumbnailStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _folder = Path.Combine(Path.GetFullPath(rootPath), NestLibrary.ThumbnailsFolderName);
    }

    public string GetAbsolutePath(DocumentId id) => Path.Combine(_folder, id + ".jpg");

    /// <summary>
    /// Checks the disk only; no record is kept of what was written.
    /// </summary>
    public bool Exists(DocumentId id) => File.Exists(GetAbsolutePath(id));

    public Task<Stream> OpenWriteAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_folder);
        return Task.FromResult<Stream>(new FileStream(GetAbsolutePath(id), FileMode.Create, FileAccess.Write, FileShare.None));
    }

    public Task DeleteAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        File.Delete(GetAbsolutePath(id));
        return Task.CompletedTask;
    }
}
