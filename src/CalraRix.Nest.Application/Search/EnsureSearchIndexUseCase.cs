using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Search;

/// <summary>
/// Rebuilds the search index for every document in the library when the number of
/// stored documents differs from the number of indexed entries, feeding each document's
/// extracted text back into the index. A no-op when the two counts already agree.
/// Returns how many documents were reindexed.
/// </summary>
public sealed class EnsureSearchIndexUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly ISearchIndex _searchIndex;

    public EnsureSearchIndexUseCase(IDocumentRepository repository, ISearchIndex searchIndex)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
    }

    public async Task<int> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        int documentCount = await _repository.CountAsync(cancellationToken).ConfigureAwait(false);
        int indexedCount = await _searchIndex.CountAsync(cancellationToken).ConfigureAwait(false);

        // Only the counts are compared, so equal counts with different contents are not detected.
        if (documentCount == indexedCount)
        {
            return 0;
        }

        // The stored count is used as the limit so the listing covers every stored document.
        IReadOnlyList<DocumentRecord> documents = await _repository
            .ListRecentAsync(documentCount, cancellationToken)
            .ConfigureAwait(false);

        int reindexed = 0;
        foreach (DocumentRecord document in documents)
        {
            string? extractedText = await _repository
                .GetExtractedTextAsync(document.Id, cancellationToken)
                .ConfigureAwait(false);

            // A null extracted text is passed through unchanged; the document is still indexed.
            await _searchIndex.IndexAsync(document, extractedText, cancellationToken)
                .ConfigureAwait(false);
            // Counts every document handed to the index, so the result equals the listing's length
            // unless cancellation throws partway.
            reindexed++;
        }

        return reindexed;
    }
}
