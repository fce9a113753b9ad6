using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>Restores a deleted document from a snapshot, bringing back its file, database row, extracted text, search entry and thumbnail.</summary>
public sealed class RestoreDocumentUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly ISearchIndex _searchIndex;
    private readonly EnsureThumbnailsUseCase _ensureThumbnails;
    private readonly Licensing.IAppAccessPolicy _accessPolicy;

    public RestoreDocumentUseCase(
        IDocumentRepository repository,
        IDocumentStorage storage,
        ISearchIndex searchIndex,
        EnsureThumbnailsUseCase ensureThumbnails,
        Licensing.IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _ensureThumbnails = ensureThumbnails ?? throw new ArgumentNullException(nameof(ensureThumbnails));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    /// <summary>Re-stores the file, re-saves the database row, re-indexes the document for search, and regenerates its thumbnail.
    /// Returns the restored document.</summary>
    public async Task<DocumentRecord> ExecuteAsync(
        DeleteDocumentResult snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _accessPolicy.RequireWrite(nameof(RestoreDocumentUseCase));

        var original = snapshot.Document;
        // The trashed file is deleted only at the end of this method, so any failure before then
        // leaves it at its trashed path.
        var stored = await _storage.StoreAsync(
            original.Id, snapshot.TrashedFilePath, original.ImportedAtUtc, cancellationToken).ConfigureAwait(false);
        // Path and size come from the fresh store rather than the snapshot, because storage
        // decides where the file now lives.
        var restored = original with
        {
            StoredRelativePath = stored.RelativePath,
            FileSizeBytes = stored.SizeBytes,
        };

        try
        {
            await _repository.AddAsync(restored, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Database save failed after the file came back: undo the restore so nothing is left half-done.
            try { await _storage.DeleteAsync(stored.RelativePath, CancellationToken.None).ConfigureAwait(false); }
            catch { }
            // Cleanup errors are swallowed so the caller sees the original database failure, not a
            // secondary one.
            throw;
        }

        // From here on the file and row are already back, so text and index failures are swallowed
        // and the document stays restored, just possibly unsearchable. Cancellation still
        // propagates.
        try
        {
            var indexedText = await RestoreExtractedTextAsync(restored, snapshot.ExtractedText, cancellationToken).ConfigureAwait(false);
            await _searchIndex.IndexAsync(restored, indexedText, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        // A thumbnail failure is likewise not allowed to undo the restore.
        try
        {
            await _ensureThumbnails.EnsureForAsync(restored, force: true, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        // Clean up the trashed file last, after the row, search index and thumbnail steps.
        try { File.Delete(snapshot.TrashedFilePath); }
        catch { }

        return restored;
    }

    /// <summary>Writes the saved OCR/extraction text back to the document row and returns it for the search index.</summary>
    private async Task<string?> RestoreExtractedTextAsync(
        DocumentRecord document,
        RestorableExtractedText? text,
        CancellationToken cancellationToken)
    {
        // With no saved text, null is returned and the document is indexed without body text.
        if (text is null || string.IsNullOrEmpty(text.Text))
        {
            return null;
        }

        // OCR status is checked before extraction status, so a document with both gets its text
        // written back as an OCR result. The status from the snapshot is kept unchanged.
        if (document.OcrStatus is OcrStatus.Succeeded or OcrStatus.LowConfidence)
        {
            await _repository.UpdateOcrResultAsync(
                document.Id, document.OcrStatus, text.Text, text.EngineName,
                text.WasTruncated, text.ExtractedAtUtc, cancellationToken).ConfigureAwait(false);
            return text.Text;
        }

        if (document.TextExtractionStatus == TextExtractionStatus.Complete)
        {
            await _repository.UpdateExtractionResultAsync(
                document.Id, document.TextExtractionStatus, text.Text, text.EngineName,
                text.WasTruncated, text.ExtractedAtUtc, cancellationToken).ConfigureAwait(false);
            return text.Text;
        }

        // Any other status means the text is neither written back nor indexed.
        return null;
    }
}
