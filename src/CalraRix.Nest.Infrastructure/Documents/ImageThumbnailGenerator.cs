using CalraRix.Nest.Application.Documents;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// JPEG, PNG, BMP and GIF thumbnails: Skia decodes the image (the first frame of a GIF), then the shared top-crop
/// 4:3 + Mitchell step. PDF thumbnails take the same step over the first page their decoder renders.
/// </summary>
public sealed class ImageThumbnailGenerator : IThumbnailGenerator
{
    private readonly Func<byte[], SKBitmap?> _decode;

    /// <param name="decode">Turns the file's bytes into the picture to frame; Skia's image decoder when omitted.</param>
    public ImageThumbnailGenerator(Func<byte[], SKBitmap?>? decode = null)
    {
        _decode = decode ?? SKBitmap.Decode;
    }

    public async Task<bool> TryGenerateAsync(Stream imageStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(imageStream);
        ArgumentNullException.ThrowIfNull(outputPng);
        if (targetWidthPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetWidthPx));

        byte[] imageBytes;
        using (var ms = new MemoryStream())
        {
            if (imageStream.CanSeek)
                imageStream.Position = 0;
            await imageStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            imageBytes = ms.ToArray();
        }

        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var source = _decode(imageBytes);
                // An undecodable image means no thumbnail, not an exception.
                if (source is null || source.Width <= 0 || source.Height <= 0)
                    return false;
                SkiaThumbnailComposer.TopCrop4x3(source, outputPng, targetWidthPx);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }
}
