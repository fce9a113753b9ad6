namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Each call handles a single page, so multi-page documents are rendered page by page by
/// IPdfPageRenderer or ITiffPageRenderer first.
/// </summary>
public interface IOcrEngine
{
    // Stable non-localised engine label written to ocr_result.ocr_engine so a library
    // stays self-describing if OCR backends are swapped in the future.
    string EngineName { get; }

    // Runs OCR against one rendered page (raster image bytes, e.g. PNG). Returns the
    // recognised text (possibly empty when nothing was read) plus the engine label.
    // Throws OcrUnavailableException when OCR cannot run (no model on this platform);
    // the caller treats that as "leave OCR state unchanged", not a failure.
    Task<OcrPageResult?> RecognizeAsync(Stream pageImage, CancellationToken cancellationToken = default);
}
