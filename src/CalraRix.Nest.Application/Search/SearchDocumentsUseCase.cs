/*
 * Runs a text query against the search index and turns each raw hit into a SearchHit that carries
 * the full document record. Both ExecuteAsync overloads trim the query and return an empty list
 * for a nonpositive limit or blank text, without calling the index. The filtered overload passes
 * kinds, review flag, category, sort, paging, duplicates and collection on to the index.
 * CountMatchesAsync applies the same blank-text check, returning zero. HydrateAsync then looks up
 * each hit's document in the repository and skips any that are missing.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Domain.Search;

namespace CalraRix.Nest.Application.Search;

/// <summary>
/// Queries the search index, then hydrates the raw ID+snippet hits into full
/// <see cref="DocumentRecord"/>s for the UI, dropping hits whose document no longer exists.
/// </summary>
public sealed class SearchDocumentsUseCase
{
    private readonly ISearchIndex _searchIndex;
    private readonly IDocumentRepository _repository;

    public SearchDocumentsUseCase(ISearchIndex searchIndex, IDocumentRepository repository)
    {
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<IReadOnlyList<SearchHit>> ExecuteAsync(
        string queryText,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // A limit of zero or less returns an empty list at once, so the index is never asked for a
        // nonpositive count.
        if (limit <= 0)
        {
            return Array.Empty<SearchHit>();
        }

        // A null query becomes an empty string, and trimming makes text of only spaces, such as "
        // ", empty too, so it returns no hits.
        var query = new SearchQuery(queryText?.Trim() ?? string.Empty);
        if (string.IsNullOrEmpty(query.Text))
        {
            return Array.Empty<SearchHit>();
        }

        var rawHits = await _searchIndex.SearchAsync(query, limit, cancellationToken)
            .ConfigureAwait(false);
        if (rawHits.Count == 0)
        {
            return Array.Empty<SearchHit>();
        }

        return await HydrateAsync(rawHits, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SearchHit>> ExecuteAsync(
        string queryText,
        IReadOnlyCollection<FileKind> kinds,
        bool needsReviewOnly,
        DocumentCategory? category,
        DocumentSortField sort,
        bool descending,
        int limit,
        int offset,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        if (limit <= 0)
        {
            return Array.Empty<SearchHit>();
        }

        var query = new SearchQuery(queryText?.Trim() ?? string.Empty);
        if (string.IsNullOrEmpty(query.Text))
        {
            return Array.Empty<SearchHit>();
        }

        // Offset and limit go straight to the index, which does the paging; hydration can then
        // drop missing documents and leave a page shorter than limit.
        var rawHits = await _searchIndex.SearchAsync(
            query,
            kinds,
            needsReviewOnly,
            category,
            sort,
            descending,
            limit,
            offset,
            duplicatesOnly,
            collectionId,
            cancellationToken).ConfigureAwait(false);

        // There is no empty-result check before this call, unlike the other overload; HydrateAsync
        // returns an empty list for zero hits itself.
        return await HydrateAsync(rawHits, cancellationToken).ConfigureAwait(false);
    }

    public Task<int> CountMatchesAsync(
        string queryText,
        IReadOnlyCollection<FileKind> kinds,
        bool needsReviewOnly,
        DocumentCategory? category,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        // There is no limit check here; only blank or null text yields zero without a call to the
        // index.
        var query = new SearchQuery(queryText?.Trim() ?? string.Empty);
        if (string.IsNullOrEmpty(query.Text))
        {
            return Task.FromResult(0);
        }

        return _searchIndex.CountMatchesAsync(
            query,
            kinds,
            needsReviewOnly,
            category,
            duplicatesOnly,
            collectionId,
            cancellationToken);
    }

    private async Task<IReadOnlyList<SearchHit>> HydrateAsync(
        IReadOnlyList<SearchResult> rawHits,
        CancellationToken cancellationToken)
    {
        if (rawHits.Count == 0)
        {
            return Array.Empty<SearchHit>();
        }

        var hits = new List<SearchHit>(rawHits.Count);
        foreach (SearchResult raw in rawHits)
        {
            // There is one repository lookup per hit, awaited in turn, so the hits keep the order
            // the index returned them in.
            DocumentRecord? document = await _repository.GetAsync(raw.DocumentId, cancellationToken)
                .ConfigureAwait(false);
            // A null document means the index still holds an entry whose record is gone; that hit
            // is dropped instead of failing the whole search.
            if (document is not null)
            {
                hits.Add(new SearchHit(document, raw.Snippet, raw.Score));
            }
        }

        return hits;
    }
}

/// <summary>A search hit joined with its full document metadata, ready for the UI.</summary>
public sealed record SearchHit(DocumentRecord Document, string Snippet, double Score);
