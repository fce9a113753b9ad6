/*
 * Counts and encodes TIFF pages for OCR on the thread pool; each page is decoded afresh from the
 * full byte array and returned as PNG bytes.
 */
using CalraRix.Nest.Application.Documents;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>Multi-page TIFF pages as PNG for OCR, decoded by <see cref="LibTiffDecoder"/>.</summary>
public sealed class LibTiffPageRenderer : ITiffPageRenderer
{
    public Task<int> GetPageCountAsync(byte[] tiffBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tiffBytes);
        return Task.Run(() => LibTiffDecoder.GetFrameCount(tiffBytes), cancellationToken);
    }

    public Task<byte[]> RenderPagePngAsync(byte[] tiffBytes, int pageIndex, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tiffBytes);
        return Task.Run(() =>
        {
            // Counting frames first makes an out-of-range index throw ArgumentOutOfRangeException,
            // and bytes that are not a TIFF throw InvalidDataException from the count; a failed
            // decode of an existing page becomes InvalidDataException as well.
            if (pageIndex < 0 || pageIndex >= LibTiffDecoder.GetFrameCount(tiffBytes))
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            using var page = LibTiffDecoder.DecodeFrame(tiffBytes, pageIndex)
                ?? throw new InvalidDataException($"TIFF page {pageIndex} could not be decoded.");
            using var data = page.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }, cancellationToken);
    }
}
