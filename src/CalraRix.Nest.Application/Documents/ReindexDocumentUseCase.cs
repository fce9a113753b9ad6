using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Re-runs text extraction for a document that was imported before extraction existed,
/// or that failed extraction on a previous import. Safe to call repeatedly — it simply
/// redoes extraction and updates the stored status/text.
/// </summary>
public sealed class ReindexDocumentUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly ITextExtractor _textExtractor;
    private readonly ISearchIndex _searchIndex;
    private readonly IClock _clock;

    public ReindexDocumentUseCase(
        IDocumentRepository repository,
        IDocumentStorage storage,
        ITextExtractor textExtractor,
        ISearchIndex searchIndex,
        IClock clock)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Throws for an unknown id. A failure to open or extract the file is recorded as a Failed
    /// status rather than thrown. Failures from the repository update or the search index still
    /// propagate.
    /// </summary>
    public async Task<TextExtractionStatus> ExecuteAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        DocumentRecord? document = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (document is null)
            throw new InvalidOperationException($"Document {id} not found.");

        TextExtractionResult result;
        try
        {
            Stream stream = await _storage.OpenReadAsync(document.StoredRelativePath, cancellationToken).ConfigureAwait(false);
            await using (stream)
            {
                result = await _textExtractor.ExtractAsync(stream, document.MimeType, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A failed attempt is stored with an empty text and the engine name "ImportPipeline".
            result = new TextExtractionResult(TextExtractionStatus.Failed, string.Empty, "ImportPipeline", null);
        }

        // Text is clamped before storing, and the truncation flag is persisted so callers can tell
        // that the stored text is partial.
        TruncatedText clamped = ExtractedTextLimits.Clamp(result.Text);
        await _repository.UpdateExtractionResultAsync(
            document.Id,
            result.Status,
            clamped.Text,
            result.EngineName,
            clamped.WasTruncated,
            _clock.UtcNow,
            cancellationToken).ConfigureAwait(false);

        // Keep the search index in step with the newly extracted text so search finds
        // it immediately. Only a Complete extraction carries text worth indexing.
        DocumentRecord updated = document with { TextExtractionStatus = result.Status };
        // Any status other than Complete sends null text to the index.
        string? indexedText = result.Status == TextExtractionStatus.Complete ? clamped.Text : null;
        // The repository is written first, so if indexing throws, the new extraction result is
        // already stored.
        await _searchIndex.IndexAsync(updated, indexedText, cancellationToken).ConfigureAwait(false);

        return result.Status;
    }

    /// <summary>
    /// Runs <see cref="ExecuteAsync"/> against every document currently in the library,
    /// reprocessing each one's extraction and refreshing its entry in the search index.
    /// This is a manual recovery path for a search index that has drifted out of step
    /// with the library, rather than an ongoing per-import behaviour.
    ///
    /// Returns the number of documents successfully reprocessed. Cancellation throws;
    /// any other per-document failure is skipped over (that document simply isn't
    /// counted) rather than aborting the whole pass, leaving it for the next run.
    /// </summary>
    public async Task<int> ReindexAllAsync(CancellationToken cancellationToken = default)
    {
        // The count is taken before the list is fetched, so a document added in between can fall
        // outside the list.
        int count = await _repository.CountAsync(cancellationToken).ConfigureAwait(false);
        if (count == 0)
            return 0;

        IReadOnlyList<DocumentRecord> all = await _repository.ListRecentAsync(count, cancellationToken).ConfigureAwait(false);

        int done = 0;
        foreach (DocumentRecord document in all)
        {
            try
            {
                // A document whose extraction ends as Failed still counts here, because
                // ExecuteAsync returns that status rather than throwing.
                await ExecuteAsync(document.Id, cancellationToken).ConfigureAwait(false);
                done++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Skip this document and keep going; it won't be counted.
            }
        }

        return done;
    }
}
