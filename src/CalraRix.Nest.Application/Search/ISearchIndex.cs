using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Domain.Search;

namespace CalraRix.Nest.Application.Search;

/// <summary>
/// Full-text index over extracted or OCR text. Entries are keyed by DocumentId, so a document is
/// re-indexed under the same id and deleting a document should also call RemoveAsync.
/// </summary>
public interface ISearchIndex
{
    /// <summary>
    /// extractedText is what gets indexed, kept apart from the document's metadata in
    /// DocumentRecord.
    /// </summary>
    Task IndexAsync(DocumentRecord document, string extractedText, CancellationToken cancellationToken = default);
    Task RemoveAsync(DocumentId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only limit applies here, with no filters or paging; use the overload below for those.
    /// </summary>
    Task<IReadOnlyList<SearchResult>> SearchAsync(SearchQuery query, int limit, CancellationToken cancellationToken = default);

    // Manual Search filters with the Group filter + paging, the duplicatesOnly
    // filter and the collectionId
    // filter on the collection's document_groups rows.
    Task<IReadOnlyList<SearchResult>> SearchAsync(SearchQuery query, IReadOnlyCollection<FileKind> kinds, bool needsReviewOnly, DocumentCategory? category, Documents.DocumentSortField sort, bool descending, int limit, int offset, bool duplicatesOnly = false, GroupId? collectionId = null, CancellationToken cancellationToken = default);

    // Count of documents matching the same WHERE clause as SearchAsync.
    Task<int> CountMatchesAsync(SearchQuery query, IReadOnlyCollection<FileKind> kinds, bool needsReviewOnly, DocumentCategory? category, bool duplicatesOnly = false, GroupId? collectionId = null, CancellationToken cancellationToken = default);

    // Total row count in the FTS5 index, including rows the v2 index
    // contract orphan-skipped (those `st.Text IS NULL` documents
    // still belong to the index even though FindUnindexed keeps
    // them in the ledger). CheckLibraryHealthUseCase
    // uses this for the indexed count so search-trust summaries
    // stop lying about coverage on non-empty libraries.
    Task<int> CountAsync(CancellationToken cancellationToken = default);
}
