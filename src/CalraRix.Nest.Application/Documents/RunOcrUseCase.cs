/*
 * Runs OCR on a stored document and records the outcome in both the repository and the search
 * index. ExecuteAsync loads the record and picks a path by file kind. PDF and TIFF bytes are read
 * whole, split into pages by their renderer, and fed page by page through the shared loop, while
 * JPEG and PNG bytes go straight to the engine. Every path that returns ends in PersistAsync,
 * which clamps the text, stores status, text, engine name and time, then re-indexes the record.
 * Read, render and recognition errors are absorbed rather than thrown, but cancellation always
 * propagates.
 */
using System.Text;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

public sealed class RunOcrUseCase
{
    /// <summary>
    /// Resolution passed to the PDF renderer for each page image; the TIFF renderer takes no DPI
    /// argument.
    /// </summary>
    private const int OcrRenderDpi = 300;
    /// <summary>
    /// A mean engine confidence below this marks the result LowConfidence rather than Succeeded.
    /// For example, a mean of 59.5 is LowConfidence and 60 is Succeeded. Low-confidence text is
    /// still stored and indexed.
    /// </summary>
    private const float LowConfidenceThreshold = 60f;

    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly IPdfPageRenderer _pageRenderer;
    private readonly ITiffPageRenderer _tiffRenderer;
    private readonly IOcrEngine _ocrEngine;
    private readonly ISearchIndex _searchIndex;
    private readonly IClock _clock;
    private readonly Licensing.IAppAccessPolicy _accessPolicy;

    public RunOcrUseCase(
        IDocumentRepository repository,
        IDocumentStorage storage,
        IPdfPageRenderer pageRenderer,
        ITiffPageRenderer tiffRenderer,
        IOcrEngine ocrEngine,
        ISearchIndex searchIndex,
        IClock clock,
        Licensing.IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _pageRenderer = pageRenderer ?? throw new ArgumentNullException(nameof(pageRenderer));
        _tiffRenderer = tiffRenderer ?? throw new ArgumentNullException(nameof(tiffRenderer));
        _ocrEngine = ocrEngine ?? throw new ArgumentNullException(nameof(ocrEngine));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    /// <summary>
    /// Runs OCR for a document and writes the result back. Three paths:
    /// PDF: renders each page to PNG and concatenates per-page text.
    /// TIFF: renders each tiff page to PNG and concatenates per-page text.
    /// Plain image (jpeg/png): direct OCR on the source bytes.
    /// Any other file kind is recorded as <see cref="OcrStatus.NotSupported"/> without touching the source bytes.
    /// </summary>
    public async Task<OcrStatus> ExecuteAsync(
        DocumentId id,
        IProgress<OcrProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The write check comes before the lookup, so a refused caller triggers no document load
        // and no write.
        _accessPolicy.RequireWrite(nameof(RunOcrUseCase));

        var document = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Document {id} not found.");

        // Kinds outside these cases, such as Bmp or Gif, are saved as NotSupported with empty text
        // and re-indexed without text; the file is never opened.
        return document.FileKind switch
        {
            FileKind.Pdf => await OcrPdfAsync(document, progress, cancellationToken).ConfigureAwait(false),
            FileKind.Tiff => await OcrTiffAsync(document, progress, cancellationToken).ConfigureAwait(false),
            FileKind.Jpeg or FileKind.Png => await OcrImageAsync(document, progress, cancellationToken).ConfigureAwait(false),
            _ => await PersistAsync(document, OcrStatus.NotSupported, string.Empty, cancellationToken).ConfigureAwait(false),
        };
    }

    private async Task<OcrStatus> OcrPdfAsync(DocumentRecord document, IProgress<OcrProgress>? progress, CancellationToken cancellationToken)
    {
        // A null result means the file could not be opened or read, which is recorded as Failed
        // rather than thrown.
        var pdfBytes = await TryReadAllBytesAsync(document, cancellationToken).ConfigureAwait(false);
        if (pdfBytes is null)
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // The lambdas capture the bytes already read, so the file is read once and every page
        // render works from memory at OcrRenderDpi.
        return await OcrPagedAsync(
            document,
            ct => _pageRenderer.GetPageCountAsync(pdfBytes, ct),
            (page, ct) => _pageRenderer.RenderPagePngAsync(pdfBytes, page, OcrRenderDpi, ct),
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<OcrStatus> OcrTiffAsync(DocumentRecord document, IProgress<OcrProgress>? progress, CancellationToken cancellationToken)
    {
        var tiffBytes = await TryReadAllBytesAsync(document, cancellationToken).ConfigureAwait(false);
        if (tiffBytes is null)
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // Same loop as the PDF path; only the renderer and its lack of a DPI argument differ.
        return await OcrPagedAsync(
            document,
            ct => _tiffRenderer.GetPageCountAsync(tiffBytes, ct),
            (page, ct) => _tiffRenderer.RenderPagePngAsync(tiffBytes, page, ct),
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Shared per-page OCR loop for any format the app can render to PNG pages (PDF or multi-page TIFF).</summary>
    private async Task<OcrStatus> OcrPagedAsync(
        DocumentRecord document,
        Func<CancellationToken, Task<int>> getPageCount,
        Func<int, CancellationToken, Task<byte[]>> renderPage,
        IProgress<OcrProgress>? progress,
        CancellationToken cancellationToken)
    {
        int pageCount;
        try
        {
            // A page-count error other than cancellation means the file can't be paged, so the
            // whole document is marked Failed.
            pageCount = await getPageCount(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // Zero or negative page counts leave nothing to recognise and are treated as Failed too.
        if (pageCount <= 0)
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        var combinedText = new StringBuilder();
        var totalConfidence = 0f;
        var successfulPages = 0;

        // Pages are zero-based for the renderer but reported one-based, so the first of 3 pages
        // reports (1, 3). Progress goes out before rendering, so a page that later fails is still
        // reported.
        for (var page = 0; page < pageCount; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new OcrProgress(page + 1, pageCount));

            byte[] pagePng;
            try
            {
                pagePng = await renderPage(page, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // A page that fails to render is skipped: it adds no text and doesn't count toward
                // the confidence mean.
                continue;
            }

            OcrPageResult? result;
            try
            {
                using var imageStream = new MemoryStream(pagePng, writable: false);
                result = await _ocrEngine.RecognizeAsync(imageStream, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // A recognition error is handled like a render error, and the page is left out.
                result = null;
            }

            if (result is not null)
            {
                // Pages are joined with a blank line between them, and no separator is written
                // before any text exists. A page whose engine text is empty still adds its
                // confidence to the mean.
                if (combinedText.Length > 0)
                {
                    combinedText.Append("\n\n");
                }

                combinedText.Append(result.Text);
                totalConfidence += result.MeanConfidence;
                successfulPages++;
            }
        }

        var fullText = combinedText.ToString();
        // If the recognised pages produced only whitespace or nothing at all, the document is
        // marked Failed.
        if (string.IsNullOrWhiteSpace(fullText))
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // Confidence is averaged over recognised pages only. For example, recognised pages at 80,
        // 70 and 21 sum to 171, a mean of 57, which is below 60 and gives LowConfidence whatever
        // happened to the skipped pages.
        var meanConfidence = successfulPages > 0 ? totalConfidence / successfulPages : 0f;
        var status = meanConfidence < LowConfidenceThreshold ? OcrStatus.LowConfidence : OcrStatus.Succeeded;
        return await PersistAsync(document, status, fullText, cancellationToken).ConfigureAwait(false);
    }

    private async Task<OcrStatus> OcrImageAsync(DocumentRecord document, IProgress<OcrProgress>? progress, CancellationToken cancellationToken)
    {
        var bytes = await TryReadAllBytesAsync(document, cancellationToken).ConfigureAwait(false);
        if (bytes is null)
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // A single-image file reports one step of one, before recognition starts.
        progress?.Report(new OcrProgress(1, 1));

        OcrPageResult? result;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            result = await _ocrEngine.RecognizeAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            result = null;
        }

        // A thrown engine error, a null result or whitespace-only text all record Failed.
        if (result is null || string.IsNullOrWhiteSpace(result.Text))
        {
            return await PersistAsync(document, OcrStatus.Failed, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        var status = result.MeanConfidence < LowConfidenceThreshold
            ? OcrStatus.LowConfidence
            : OcrStatus.Succeeded;
        return await PersistAsync(document, status, result.Text, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the whole stored file into memory. Any error except cancellation returns null so the
    /// caller can record Failed.
    /// </summary>
    private async Task<byte[]?> TryReadAllBytesAsync(DocumentRecord document, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await _storage.OpenReadAsync(document.StoredRelativePath, cancellationToken).ConfigureAwait(false);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            return ms.ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return null;
        }
    }

    private async Task<OcrStatus> PersistAsync(
        DocumentRecord document,
        OcrStatus status,
        string text,
        CancellationToken cancellationToken)
    {
        // Text is clamped to ExtractedTextLimits before storage and indexing, and WasTruncated
        // tells the repository whether anything was cut.
        var clamped = ExtractedTextLimits.Clamp(text);
        // The engine name and timestamp are recorded on every outcome, including Failed and
        // NotSupported.
        await _repository.UpdateOcrResultAsync(
            document.Id, status, clamped.Text, _ocrEngine.EngineName, clamped.WasTruncated, _clock.UtcNow, cancellationToken).ConfigureAwait(false);

        // Only Succeeded or LowConfidence text is made searchable; every other status indexes the
        // record with null text.
        var searchableText = status is OcrStatus.Succeeded or OcrStatus.LowConfidence ? clamped.Text : null;
        // The index gets a copy carrying the new status, because the loaded record still holds the
        // old one. The repository write happens before the index update.
        var updated = document with { OcrStatus = status };
        await _searchIndex.IndexAsync(updated, searchableText, cancellationToken).ConfigureAwait(false);

        return status;
    }
}
