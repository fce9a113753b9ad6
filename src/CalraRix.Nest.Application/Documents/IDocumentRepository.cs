using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Documents;

// Application-layer port for document persistence. The default implementation lives
// in Infrastructure (SQLite); tests can swap in an in-memory or fake adapter.
public interface IDocumentRepository
{
    /// <summary>
    /// Callers add each document once per DocumentId; the id also names the managed file in
    /// IDocumentStorage, so the row and the file must share it.
    /// </summary>
    Task AddAsync(DocumentRecord document, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rewrites an existing row; extraction and OCR results have their own write methods below
    /// rather than travelling through this call.
    /// </summary>
    Task UpdateAsync(DocumentRecord document, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null for an unknown id, unlike GetExtractedTextAsync, which throws
    /// DocumentNotFoundException.
    /// </summary>
    Task<DocumentRecord?> GetAsync(DocumentId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Newest first; limit caps the row count, so a library of 500 documents with limit 50 returns
    /// only the 50 most recent.
    /// </summary>
    Task<IReadOnlyList<DocumentRecord>> ListRecentAsync(int limit, CancellationToken cancellationToken = default);

    // Producer-side single-query join. Returns recent
    // documents joined with their best text source per row,
    // preferring OCR text when OcrStatus == Succeeded. The caller
    // doesn't have to run N follow-up async queries against
    // document_content + ocr_result.
    Task<IReadOnlyList<DocumentWithPreview>> ListRecentWithPreviewsAsync(int limit, int previewChars, bool needsReviewOnly = false, IReadOnlyCollection<FileKind>? kinds = null, DocumentCategory? category = null, DocumentSortField sort = DocumentSortField.DateImported, bool descending = true, int offset = 0, bool duplicatesOnly = false, GroupId? collectionId = null, CancellationToken cancellationToken = default);

    // Cheap revalidation for dedup: check whether a content hash
    // is already in the library without loading the full row.
    Task<bool> ExistsByContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    // Returns every row whose ContentHash matches `contentHash`
    // (empty list when none / empty input). Backs the Find duplicates
    // panel, which uses its own collapse-by-hash grouping rather than
    // the older Duplicates.db-based one.
    Task<IReadOnlyList<DocumentId>> FindIdsByContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    // Search uses this to show "showing X of Y documents" alongside
    // the ranked results.
    Task<int> CountAsync(CancellationToken cancellationToken = default);

    // Filtered count; same WHERE clause as ListRecentWithPreviewsAsync so
    // the pager denominator stays consistent with the page-rows source.
    Task<int> CountAsync(
        bool needsReviewOnly,
        IReadOnlyCollection<FileKind> kinds,
        DocumentCategory? category,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default);

    // Row count backing the Find duplicates button badge. Uses
    // the same collection-id subquery as the collapse-by-hash adapters,
    // so the value matches the number of hash groups the UI will render.
    Task<int> CountDuplicateDocumentsAsync(CancellationToken cancellationToken = default);

    // One SQL GROUP BY instead of repeated
    // 250-row Shelf fetches per tab open. Maps `FileKind` to per-type
    // count; missing kinds are absent from the dictionary.
    Task<IReadOnlyDictionary<FileKind, int>> GetCountsByKindAsync(CancellationToken cancellationToken = default);

    // Every distinct tag name seen across documents, sorted ascending,
    // case-insensitive. Feeds EditMetadataPage's TagPicker suggestion list.
    Task<IReadOnlyList<string>> GetAllTagNamesAsync(CancellationToken cancellationToken = default);

    // Updates document_content for one row. Called after a background
    // extraction attempt completes (successfully or not).
    Task UpdateExtractionResultAsync(
        DocumentId id,
        TextExtractionStatus status,
        string? text,
        string engineName,
        bool wasTruncated,
        DateTimeOffset extractedAtUtc,
        CancellationToken cancellationToken = default);

    // Persist pinned state on the documents row. Callers
    // pair this with IThumbnailStore.CopyPinnedAsync / DeleteUnpinnedAsync
    // so the library cache mirrors the pinned flag.
    Task SetPinnedAsync(DocumentId id, bool pinned, CancellationToken cancellationToken = default);

    // Reads the plain-text version of an already-extracted document so the Reader
    // can show it and the search index can re-index it. Returns null when the
    // row exists but has not been extracted yet (or extraction failed). Throws
    // DocumentNotFoundException when the row does not exist.
    Task<string?> GetExtractedTextAsync(DocumentId id, CancellationToken cancellationToken = default);

    // Same as GetExtractedTextAsync but also returns the
    // wasTruncated flag from document_content.was_truncated. Throws
    // DocumentNotFoundException when the row does not exist.
    Task<(string? Text, bool WasTruncated)> GetExtractedTextWithFlagAsync(DocumentId id, CancellationToken cancellationToken = default);

    // Unified reader body. Single SQL call that joins
    // `documents` + `document_content` + `ocr_result`, selecting OCR text and its
    // persisted search source together when OCR succeeded, otherwise extraction
    // text. Returns null when the document row is missing.
    Task<RestorableExtractedText?> GetRestorableExtractedTextAsync(DocumentId id, CancellationToken cancellationToken = default);

    // OCR activity writes. Called by the post-import
    // chain after an OCR attempt; the search index is refreshed on
    // Succeeded only. No CancellationToken is forwarded into
    // the persistence awaits — OCR text is already computed, so SAVE runs to
    // completion even if the caller has been cancelled.
    Task UpdateOcrResultAsync(
        DocumentId id,
        OcrStatus status,
        string? text,
        string engineName,
        bool wasTruncated,
        DateTimeOffset extractedAtUtc,
        CancellationToken cancellationToken = default);


    // Permanently remove a document row and its dependents
    // (document_content, ocr_result, fts_index). The caller is expected to remove
    // the managed file from disk separately.
    Task DeleteAsync(DocumentId id, CancellationToken cancellationToken = default);
}
