using CalraRix.Nest.Application.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// PDF thumbnails: render the first page with <see cref="DocnetPdfPageRenderer"/>, then the shared top-crop 4:3 +
/// Mitchell step, so a PDF card matches the framing of every image format.
/// </summary>
public sealed class PdfThumbnailGenerator : IThumbnailGenerator
{
    /// <summary>Bump when the rendering changes materially.</summary>
    public const string EngineVersion = "PdfiumSkia/topCrop4x3+mitchell/v1";

    /// <summary>A Letter page renders 1224 px wide, above the card width, so thumbnails are scaled down.</summary>
    private const int RenderDpi = 144;

    public async Task<bool> TryGenerateAsync(Stream pdfStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdfStream);
        ArgumentNullException.ThrowIfNull(outputPng);
        if (targetWidthPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetWidthPx));

        byte[] pdfBytes;
        using (var ms = new MemoryStream())
        {
            if (pdfStream.CanSeek)
                pdfStream.Position = 0;
            await pdfStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            pdfBytes = ms.ToArray();
        }

        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var firstPage = DocnetPdfPageRenderer.RenderPage(pdfBytes, 0, RenderDpi);
                SkiaThumbnailComposer.TopCrop4x3(firstPage, outputPng, targetWidthPx);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A corrupt or empty PDF means no thumbnail, not an exception.
            return false;
        }
    }
}
