/*
 * Imports one file into the library. It first checks write access, the path, the size and the file
 * kind, and then stores the file under a new id. Next it hashes the stored copy, looks up earlier
 * documents with the same hash, extracts text, and builds and saves a DocumentRecord. If any step
 * in that stage fails, the stored copy is deleted as far as possible and the error is rethrown.
 * Once the record is saved, text persistence, search indexing and thumbnails run in guarded blocks
 * that let only cancellation escape. Duplicates are imported anyway, and the result reports the
 * earlier ids.
 */
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>Outcome of <see cref="ImportDocumentUseCase"/>.</summary>
public sealed record ImportDocumentResult(
    DocumentRecord Document,
    IReadOnlyList<DocumentId> DuplicateOf)
{
    /// <summary>True when an already-known document had the same bytes (identified by content hash).</summary>
    public bool DuplicateOfExisting => DuplicateOf.Count > 0;
}

/// <summary>
/// Imports a document file into the library: copies the file into managed storage, computes its
/// SHA-256 content hash, registers it in Nest, extracts its text where possible and indexes that
/// text for search. OCR is recorded as pending for image formats.
/// </summary>
public sealed class ImportDocumentUseCase
{
    /// <summary>Upper bound on a single import (2 GB).</summary>
    public const long MaxImportFileBytes = 2L * 1024 * 1024 * 1024;

    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly ITextExtractor _textExtractor;
    private readonly ISearchIndex _searchIndex;
    private readonly IClock _clock;
    private readonly EnsureThumbnailsUseCase _ensureThumbnails;
    private readonly IAppAccessPolicy _accessPolicy;

    public ImportDocumentUseCase(
        IDocumentRepository repository,
        IDocumentStorage storage,
        ITextExtractor textExtractor,
        ISearchIndex searchIndex,
        IClock clock,
        EnsureThumbnailsUseCase ensureThumbnails,
        IAppAccessPolicy accessPolicy)
    {
        // Each dependency is checked for null up front, so a missing registration fails when the
        // class is built rather than partway through an import.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _ensureThumbnails = ensureThumbnails ?? throw new ArgumentNullException(nameof(ensureThumbnails));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public async Task<ImportDocumentResult> ExecuteAsync(
        string sourceFilePath,
        CancellationToken cancellationToken = default)
    {
        // Importing creates a document and indexes its text, so it needs write access.
        _accessPolicy.RequireWrite(nameof(ImportDocumentUseCase));

        // All validation happens before StoreAsync, so a bad path, an oversized file or an unknown
        // type leaves nothing in storage.
        if (string.IsNullOrWhiteSpace(sourceFilePath))
        {
            throw new ArgumentException("Source file path is required.", nameof(sourceFilePath));
        }

        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException($"Source file not found: {sourceFilePath}", sourceFilePath);
        }

        var sizeBytes = new FileInfo(sourceFilePath).Length;
        // The limit is computed in long arithmetic (the 2L), which gives 2,147,483,648 bytes. A
        // file of exactly that size passes, and one byte more throws.
        if (sizeBytes > MaxImportFileBytes)
        {
            throw new ImportFileTooLargeException(sizeBytes, MaxImportFileBytes);
        }

        var originalFileName = Path.GetFileName(sourceFilePath);
        // FromFileName yields null for an unrecognised extension, and the import then stops before
        // anything is stored.
        var fileKind = FileKinds.FromFileName(originalFileName)
            ?? throw new UnsupportedFileTypeException(
                Path.GetExtension(originalFileName),
                $"Unsupported file type: '{Path.GetExtension(originalFileName)}'. Supported: PDF, JPG, PNG, TIFF, DOCX, TXT.");

        // One timestamp serves both the storage call and the record's import time, so the two
        // agree.
        var importedAt = _clock.UtcNow;
        var id = DocumentId.New();
        // From here on a stored copy exists, which is why the following steps sit inside a try
        // whose catch removes it.
        var stored = await _storage.StoreAsync(id, sourceFilePath, importedAt, cancellationToken)
            .ConfigureAwait(false);

        DocumentRecord record;
        IReadOnlyList<DocumentId> duplicateOf;
        TextExtractionResult extraction;
        try
        {
            // Hash the managed copy with SHA-256.
            string contentHash;
            {
                // The stored copy is hashed, not the source, so the hash describes the bytes
                // actually kept. The inner block disposes this stream before extraction opens
                // another.
                await using var hashStream = await _storage.OpenReadAsync(stored.RelativePath, cancellationToken)
                    .ConfigureAwait(false);
                var hash = await System.Security.Cryptography.SHA256.HashDataAsync(hashStream, cancellationToken)
                    .ConfigureAwait(false);
                // The 32-byte digest becomes 64 lowercase hex characters, the form used for the
                // lookup and the record.
                contentHash = Convert.ToHexString(hash).ToLowerInvariant();
            }

            // The lookup runs before AddAsync, so the new record can never appear among its own
            // duplicates.
            duplicateOf = await _repository.FindIdsByContentHashAsync(contentHash, cancellationToken).ConfigureAwait(false);

            var mimeType = FileKinds.ToMimeType(fileKind) ?? DetectMimeType(originalFileName);
            // For "invoice.pdf" the stem is "invoice". For a name like ".pdf" the stem is empty,
            // so the full name ".pdf" becomes the title.
            var fallbackTitle = Path.GetFileNameWithoutExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(fallbackTitle))
            {
                fallbackTitle = originalFileName;
            }

            // Any failure other than cancellation comes back as a Failed result, so extraction
            // alone never aborts the import.
            extraction = await ExtractFromStoredCopyAsync(stored.RelativePath, mimeType, cancellationToken)
                .ConfigureAwait(false);

            // Prefer the embedded PDF title when the extractor found one; otherwise fall back to the
            // filename-stem default.
            var resolvedTitle = !string.IsNullOrWhiteSpace(extraction.PdfTitle)
                ? extraction.PdfTitle!
                : fallbackTitle;

            var metadata = new DocumentMetadata(
                Title: resolvedTitle,
                DocumentDate: null,
                Language: null,
                Source: null,
                Category: DocumentCategoryInference.FromTitle(resolvedTitle),
                Tags: Array.Empty<Tag>());

            var ocrStatus = DetermineInitialOcrStatus(fileKind, extraction.Status);

            // HasExtractableText needs both a Complete status and non-blank text. A Complete
            // result with only whitespace counts as having none.
            record = new DocumentRecord(
                id,
                metadata,
                originalFileName,
                stored.RelativePath,
                contentHash,
                fileKind,
                mimeType,
                stored.SizeBytes,
                importedAt,
                ImportStatus: ImportStatus.Finalized,
                TextExtractionStatus: extraction.Status,
                OcrStatus: ocrStatus,
                HasExtractableText: extraction.Status == TextExtractionStatus.Complete && !string.IsNullOrWhiteSpace(extraction.Text),
                IsArchived: false);

            // AddAsync is the last step in the try. If it throws, the stored file is removed by
            // the catch below.
            await _repository.AddAsync(record, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // CancellationToken.None lets the cleanup run even when the import was cancelled.
                // Errors from the cleanup are swallowed, so the original exception is the one
                // rethrown.
                await _storage.DeleteAsync(stored.RelativePath, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }

        try
        {
            // Clamp may shorten the text and reports this through WasTruncated, which is stored
            // with the text.
            var clamped = ExtractedTextLimits.Clamp(extraction.Text);
            // Text is persisted only when extraction completed and something remains after
            // clamping.
            if (extraction.Status == TextExtractionStatus.Complete && !string.IsNullOrEmpty(clamped.Text))
            {
                await _repository.UpdateExtractionResultAsync(
                        record.Id,
                        extraction.Status,
                        clamped.Text,
                        engineName: extraction.EngineName,
                        wasTruncated: clamped.WasTruncated,
                        extractedAtUtc: _clock.UtcNow,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The record is indexed in every case, but it receives text only for a Complete
            // extraction and null otherwise.
            var searchableText = extraction.Status == TextExtractionStatus.Complete ? clamped.Text : null;
            await _searchIndex.IndexAsync(record, searchableText, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates here even though the record is already saved, so a cancelled
            // call can still leave a persisted document.
            throw;
        }
        catch
        {
            // A search-index failure must not undo a successful import.
        }

        try
        {
            // force: true asks for thumbnails to be generated for this new record regardless of
            // what EnsureForAsync might otherwise skip.
            await _ensureThumbnails.EnsureForAsync(record, force: true, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Thumbnails are an enhancement; a failure here must not undo a successful import.
        }

        return new ImportDocumentResult(record, duplicateOf);
    }

    /// <summary>
    /// Extracts embedded-text content from the just-stored copy. Any extractor failure (corrupt PDF,
    /// unreadable DOCX, etc.) is captured as a <see cref="TextExtractionStatus.Failed"/> outcome
    /// rather than aborting the import — the document is still recorded and remains browsable.
    /// </summary>
    private async Task<TextExtractionResult> ExtractFromStoredCopyAsync(
        string storedRelativePath,
        string mimeType,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var mediaStream = await _storage.OpenReadAsync(storedRelativePath, cancellationToken).ConfigureAwait(false);
            return await _textExtractor.ExtractAsync(mediaStream, mimeType, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // The fallback result has empty text and a null fourth argument, which is read back as
            // PdfTitle, so the title falls back to the filename stem.
            return new TextExtractionResult(TextExtractionStatus.Failed, string.Empty, "ImportPipeline", null);
        }
    }

    /// <summary>
    /// Complete gives NotRequired and UnsupportedPlatform is passed through. Any other status gives
    /// Pending for the image kinds and UnsupportedPlatform for the rest, so a PDF whose extraction
    /// failed ends up UnsupportedPlatform.
    /// </summary>
    private static OcrStatus DetermineInitialOcrStatus(FileKind kind, TextExtractionStatus extraction)
    {
        if (extraction == TextExtractionStatus.Complete)
        {
            return OcrStatus.NotRequired;
        }

        if (extraction == TextExtractionStatus.UnsupportedPlatform)
        {
            return OcrStatus.UnsupportedPlatform;
        }

        return kind switch
        {
            FileKind.Jpeg or FileKind.Png or FileKind.Tiff or FileKind.Heic => OcrStatus.Pending,
            _ => OcrStatus.UnsupportedPlatform,
        };
    }

    /// <summary>
    /// This is used only when FileKinds.ToMimeType returns null. The extension is lowercased first,
    /// so ".PDF" and ".pdf" map alike.
    /// </summary>
    private static string DetectMimeType(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".tif" or ".tiff" => "image/tiff",
            ".heic" => "image/heic",
            ".webp" => "image/webp",
            _ => null,
        };
    }
}

/// <summary>Thrown when a file to import exceeds <see cref="ImportDocumentUseCase.MaxImportFileBytes"/>.</summary>
public sealed class ImportFileTooLargeException : Exception
{
    /// <summary>
    /// Both sizes are exposed so callers can report the actual and allowed byte counts without
    /// parsing the message.
    /// </summary>
    public long SizeBytes { get; }
    public long LimitBytes { get; }

    public ImportFileTooLargeException(long sizeBytes, long limitBytes)
        : base($"The file is {sizeBytes} bytes, larger than the maximum import size of {limitBytes} bytes.")
    {
        SizeBytes = sizeBytes;
        LimitBytes = limitBytes;
    }
}
