namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// PDF only; TIFF pages are rasterised through ITiffPageRenderer.
/// </summary>
public interface IThumbnailGenerator
{
    /// <summary>
    /// Renders the PDF's first page and writes a PNG to <paramref name="outputPng"/>, fit to <paramref name="targetWidthPx"/>.
    /// Returns true on success; false if extraction-worthy pages exist but rendering failed (e.g. corrupt PDF, OS engine refused).
    /// Throws <see cref="OperationCanceledException"/> if <paramref name="cancellationToken"/> fires.
    /// Caller is responsible for stream lifetime - the method must not dispose <paramref name="outputPng"/>.
    /// </summary>
    Task<bool> TryGenerateAsync(Stream pdfStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default);
}
