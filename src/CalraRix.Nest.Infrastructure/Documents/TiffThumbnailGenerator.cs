using CalraRix.Nest.Application.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// TIFF bitmap thumbnails: decode the first frame, then the shared top-crop 4:3 + Mitchell step,
/// so a TIFF thumbnail matches the card framing of every other image format. A multi-frame TIFF contributes only its
/// first frame - thumbnails represent one page.
/// </summary>
public sealed class TiffThumbnailGenerator : IThumbnailGenerator
{
    /// <summary>
    /// Thumbnail-renderer version stamp - bump it whenever the decode or
    /// composition changes, so the regenerations designed around it can be chased down.
    /// </summary>
    public const string EngineVersion = "TiffSkia/topCrop4x3+mitchell/v1";

    public async Task<bool> TryGenerateAsync(Stream sourceStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceStream);
        ArgumentNullException.ThrowIfNull(outputPng);
        if (targetWidthPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetWidthPx));

        byte[] tiffBytes;
        using (var ms = new MemoryStream())
        {
            // Rewinds seekable sources so the whole file is decoded even if the caller has already
            // read from it.
            if (sourceStream.CanSeek)
                sourceStream.Position = 0;
            await sourceStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            tiffBytes = ms.ToArray();
        }

        try
        {
            return await Task.Run(() =>
            {
                // Checked again inside the task, since cancellation before it starts would
                // otherwise go unnoticed until the decode finishes.
                cancellationToken.ThrowIfCancellationRequested();
                using var source = LibTiffDecoder.DecodeFrame(tiffBytes, 0);
                // An undecodable or empty first frame means no thumbnail, not an exception.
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
