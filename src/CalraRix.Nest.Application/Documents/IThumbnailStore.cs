using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

// Physical cache of JPEG thumbnails. Metadata rows remain in SQLite via existing document row thumbnail columns.
public interface IThumbnailStore
{
    // Path is <root>/thumbnails/<id>.jpg. Caller MUST ensure parent directory exists.
    string GetAbsolutePath(DocumentId id);

    /// <summary>
    /// Reports only whether the cached file exists, not whether it is complete; see OpenWriteAsync
    /// for the write-success rule.
    /// </summary>
    bool Exists(DocumentId id);

    // Caller owns the stream lifetime; the store ensures the parent directory before
    // returning. The store does NOT track the stream beyond the call. When the caller
    // is done writing, the underlying file holds the thumbnail bytes; if the stream is
    // disposed without a successful flush or writes, callers MUST treat File.Exists(path)
    // as the successful-write signal, not the disposal itself.
    Task<Stream> OpenWriteAsync(DocumentId id, CancellationToken cancellationToken = default);

    // Missing files are success (idempotent on cache invalidation).
    Task DeleteAsync(DocumentId id, CancellationToken cancellationToken = default);
}
