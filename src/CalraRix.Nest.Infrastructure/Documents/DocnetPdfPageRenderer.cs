using System.Runtime.InteropServices;
using CalraRix.Nest.Application.Documents;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// PDF pages rasterised by PDFium through Docnet.Core, which ships the native library for
/// linux-x64 and linux-arm64. PDF units are points (1/72 inch), so a page renders at dpi / 72.
/// </summary>
public sealed class DocnetPdfPageRenderer : IPdfPageRenderer
{
    public Task<int> GetPageCountAsync(byte[] pdfBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        return Task.Run(() =>
        {
            using var reader = DocLib.Instance.GetDocReader(pdfBytes, new PageDimensions(1.0));
            return reader.GetPageCount();
        }, cancellationToken);
    }

    public Task<byte[]> RenderPagePngAsync(byte[] pdfBytes, int pageIndex, int dpi, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        return Task.Run(() =>
        {
            using var page = RenderPage(pdfBytes, pageIndex, dpi);
            using var data = page.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }, cancellationToken);
    }

    /// <summary>Renders one page (0-based) on a white background; the PDF thumbnail uses it too.</summary>
    internal static SKBitmap RenderPage(byte[] pdfBytes, int pageIndex, int dpi)
    {
        using var reader = DocLib.Instance.GetDocReader(pdfBytes, new PageDimensions(dpi / 72.0));
        if (pageIndex < 0 || pageIndex >= reader.GetPageCount())
            throw new ArgumentOutOfRangeException(nameof(pageIndex));

        using var pageReader = reader.GetPageReader(pageIndex);
        var width = pageReader.GetPageWidth();
        var height = pageReader.GetPageHeight();
        // PDFium leaves unpainted areas transparent; they become white paper here.
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover(255, 255, 255));

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
        return bitmap;
    }
}
