using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Diagnostics;

/// <summary>Scans the database, the document storage folder, the thumbnail store and the search index for consistency problems:
/// database records whose file is gone, files on disk with no database record, records with nothing in the thumbnail store,
/// and records missing from the search index. Read-only - this never repairs anything, it just reports.</summary>
public sealed class CheckLibraryHealthUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly IThumbnailStore _thumbnailStore;
    private readonly ISearchIndex _searchIndex;

    public CheckLibraryHealthUseCase(
        IDocumentRepository repository,
        IDocumentStorage storage,
        IThumbnailStore thumbnailStore,
        ISearchIndex searchIndex)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _thumbnailStore = thumbnailStore ?? throw new ArgumentNullException(nameof(thumbnailStore));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
    }

    /// <summary>
    /// No access check here, since nothing is written.
    /// </summary>
    public async Task<LibraryHealthReport> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The list is fetched with the current count so it covers every document. A document added
        // between the two calls can be missed.
        var documentCount = await _repository.CountAsync(cancellationToken).ConfigureAwait(false);
        // The whole library is loaded in memory - one entry per document - so this stays simple rather than paging.
        var documents = await _repository.ListRecentAsync(documentCount, cancellationToken).ConfigureAwait(false);

        // Paths are compared ignoring case, so names that differ only in case count as the same
        // file.
        var filesOnDisk = new HashSet<string>(_storage.EnumerateStoredRelativePaths(), StringComparer.OrdinalIgnoreCase);
        var known = new HashSet<string>(documents.Select(d => d.StoredRelativePath), StringComparer.OrdinalIgnoreCase);

        var missingFiles = new List<MissingFileDocument>();
        var missingThumbnails = new List<DocumentId>();

        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!filesOnDisk.Contains(document.StoredRelativePath))
            {
                missingFiles.Add(new MissingFileDocument(
                    document.Id,
                    document.Metadata.Title,
                    document.OriginalFileName,
                    document.StoredRelativePath));
            }

            // Only these kinds expect a thumbnail; other kinds are never reported as missing one.
            if (ExpectsThumbnail(document.FileKind) && !_thumbnailStore.Exists(document.Id))
            {
                missingThumbnails.Add(document.Id);
            }
        }

        // Orphans are stored files that no record's path refers to.
        var orphanedFiles = filesOnDisk.Where(path => !known.Contains(path)).ToList();

        var indexedDocumentCount = await _searchIndex.CountAsync(cancellationToken).ConfigureAwait(false);
        // Only a count, from totals. Example: 100 rows and 97 indexed gives 3. It is clamped at
        // zero, so surplus index entries can hide missing ones: 100 rows and 103 indexed gives 0.
        var missingSearchIndexRows = Math.Max(0, documentCount - indexedDocumentCount);

        return new LibraryHealthReport(
            documentCount, missingFiles, orphanedFiles, missingThumbnails, missingSearchIndexRows);
    }

    private static bool ExpectsThumbnail(FileKind kind) =>
        kind is FileKind.Pdf or FileKind.Jpeg or FileKind.Png or FileKind.Tiff or FileKind.Bmp or FileKind.Gif;
}
