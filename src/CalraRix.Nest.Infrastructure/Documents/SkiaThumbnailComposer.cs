/*
 * Takes the top band of a rendered page bitmap, trimmed to about 4:3. It shrinks that band with
 * Mitchell cubic sampling to at most the requested width and writes it as PNG to the caller's
 * stream.
 */
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

internal static class SkiaThumbnailComposer
{
    // 4:3 frame (w / h).
    public const double TargetAspectRatio = 4.0 / 3.0;

    public static void TopCrop4x3(SKBitmap fullPage, Stream outputPng, int targetWidthPx)
    {
        if (fullPage is null || fullPage.Width <= 0 || fullPage.Height <= 0)
        {
            throw new InvalidOperationException("Source image is empty.");
        }

        // Keep the top edge, trim the bottom so h = round(w * 3/4).
        int cropHeight = (int)Math.Round(fullPage.Width / TargetAspectRatio);
        if (cropHeight > fullPage.Height)
        {
            cropHeight = fullPage.Height;
        }

        SKRectI subset = SKRectI.Create(0, 0, fullPage.Width, cropHeight);

        using var image = SKImage.FromBitmap(fullPage);
        using var cropped = image.Subset(subset);

        // Capping at the crop's own width means small pages are never upscaled. Height keeps the
        // ratio, so a 1200x900 crop with a 400 target becomes 400x300.
        int dw = Math.Min(targetWidthPx, cropped.Width);
        int dh = (int)Math.Round((double)cropped.Height * dw / cropped.Width);

        var info = new SKImageInfo(dw, dh, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var scaled = new SKBitmap(info);
        // The pixmap views the pixels of scaled, so ScalePixels writes directly into the bitmap
        // that is encoded afterwards.
        using (var pix = scaled.PeekPixels())
        {
            var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
            if (!cropped.ScalePixels(pix, sampling))
            {
                throw new InvalidOperationException("ScalePixels failed.");
            }
        }

        using var data = scaled.Encode(SKEncodedImageFormat.Png, quality: 100);
        // The output stream is neither disposed nor rewound here.
        data.SaveTo(outputPng);
    }
}
