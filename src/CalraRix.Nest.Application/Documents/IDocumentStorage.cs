using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

// Application-layer port for the managed file store. Stores each imported document under a
// predictable path derived from its DocumentId (e.g. `files/{id}.{ext}`). Infrastructure
// provides the local-disk adapter.
public interface IDocumentStorage
{
    /// <summary>
    /// The returned StoredDocumentFile carries the relative path that OpenReadAsync,
    /// ResolveAbsolutePath and DeleteAsync expect, so the path is kept as given instead of being
    /// rebuilt from the id.
    /// </summary>
    Task<StoredDocumentFile> StoreAsync(
        DocumentId id,
        string sourceFilePath,
        DateTimeOffset importedAtUtc,
        CancellationToken cancellationToken = default);

    // Streams a managed file. The caller is responsible for disposing the stream. Throws
    // FileNotFoundException when the relative path does not resolve to an existing file.
    Task<Stream> OpenReadAsync(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Maps a stored relative path onto the library root on disk; pass the same relative form that
    /// StoreAsync returned.
    /// </summary>
    string ResolveAbsolutePath(string relativePath);

    // Returns every relative path (e.g. `files/{id}.{ext}`) of files that currently exist on
    // disk. Used by system health checks to find orphans (files present but not recorded).
    IReadOnlyList<string> EnumerateStoredRelativePaths();

    // Removes the stored file when present. Missing files are treated as success so repeated
    // cleanup attempts stay idempotent.
    Task DeleteAsync(string relativePath, CancellationToken cancellationToken = default);
}
