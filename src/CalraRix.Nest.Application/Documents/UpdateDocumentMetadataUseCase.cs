/*
 * Replaces a document's metadata and review flag, saves the record, then re-indexes it for search
 * together with its stored extracted text. The record is loaded first so every other field keeps
 * its stored value. The access check runs before the argument check and before anything is read.
 */
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

public sealed class UpdateDocumentMetadataUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly ISearchIndex _searchIndex;
    private readonly Licensing.IAppAccessPolicy _accessPolicy;

    public UpdateDocumentMetadataUseCase(
        IDocumentRepository repository,
        ISearchIndex searchIndex,
        Licensing.IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public async Task<DocumentRecord> ExecuteAsync(
        DocumentId id,
        DocumentMetadata metadata,
        bool needsReview,
        CancellationToken cancellationToken = default)
    {
        _accessPolicy.RequireWrite(nameof(UpdateDocumentMetadataUseCase));
        ArgumentNullException.ThrowIfNull(metadata);

        // A missing id throws InvalidOperationException before any write.
        var existing = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Document {id} not found.");

        var updated = existing with { Metadata = metadata, NeedsReview = needsReview };
        await _repository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);

        // The search entry is rebuilt from the updated record plus the text already saved in the
        // repository. This makes metadata edits searchable without running extraction or OCR
        // again.
        var extractedText = await _repository.GetExtractedTextAsync(id, cancellationToken).ConfigureAwait(false);
        await _searchIndex.IndexAsync(updated, extractedText, cancellationToken).ConfigureAwait(false);

        return updated;
    }
}
