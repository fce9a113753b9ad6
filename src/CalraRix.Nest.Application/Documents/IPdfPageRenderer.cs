namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Both methods take the whole PDF as bytes, so the caller loads the file once and reuses the
/// buffer for every page.
/// </summary>
public interface IPdfPageRenderer
{
    // Number of pages so the OCR worker knows how many times to render.
    Task<int> GetPageCountAsync(byte[] pdfBytes, CancellationToken cancellationToken = default);

    // Rasterises ONE page (0-based) to PNG. Bytes are handed to IOcrEngine.
    Task<byte[]> RenderPagePngAsync(byte[] pdfBytes, int pageIndex, int dpi, CancellationToken cancellationToken = default);
}
