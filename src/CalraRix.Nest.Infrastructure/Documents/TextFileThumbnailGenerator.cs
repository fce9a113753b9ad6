using CalraRix.Nest.Application.Documents;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Draws a 4:3 preview card showing the first lines of a text file. The text is read
/// up to a fixed byte limit so a huge file doesn't blow memory; lines are clipped to fit the card width.
/// If the card can't be drawn for any reason, false is returned.
/// </summary>
public sealed class TextFileThumbnailGenerator : IThumbnailGenerator
{
    /// <summary>
    /// Thumbnail-renderer version stamp - a persistent fact: bump it
    /// whenever the preview card's look changes, so the regenerations designed around it can be chased down.
    /// </summary>
    public const string EngineVersion = "TextFile/preview/v2";
    /// <summary>
    /// The read loop stops once this is reached, but may overshoot by up to one 4096-byte chunk.
    /// </summary>
    private const int MaxBytesToSample = 16_384; // ~first 16 KB of text

    public async Task<bool> TryGenerateAsync(Stream sourceStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceStream);
        ArgumentNullException.ThrowIfNull(outputPng);
        if (targetWidthPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetWidthPx));

        string preview;
        try
        {
            // An unreadable source still yields a blank card rather than false; only cancellation
            // propagates.
            preview = await ReadPreviewAsync(sourceStream, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            preview = string.Empty;
        }

        return await Task.Run(() => Draw(preview, outputPng, targetWidthPx), cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ReadPreviewAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        // Sampling may cut a multi-byte UTF-8 sequence at the end; the decoder turns it into a
        // replacement character instead of failing.
        while (buffer.Length < MaxBytesToSample && (read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
        }

        buffer.Position = 0;
        using var reader = new StreamReader(buffer, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool Draw(string preview, Stream output, int width)
    {
        try
        {
            // 4:3 card: width x 0.75.
            var height = (int)Math.Round(width * 3.0 / 4.0);
            var margin = width * 0.05f;
            var titleFontSize = width * 0.1f;
            var bodyFontSize = width * 0.041f; // ~11px at 270 px width
            var lineHeight = bodyFontSize * 1.32f;
            // Text starts below the space reserved for a title block, even though no title is
            // drawn.
            var textBoxTop = margin * 2 + titleFontSize + bodyFontSize;

            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap(info);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(new SKColor(250, 248, 242)); // soft cream card

                using var typeface = ResolveMonospaceTypeface();
                using var font = new SKFont(typeface, bodyFontSize);
                using var paint = new SKPaint { Color = new SKColor(51, 51, 51), IsAntialias = true };

                // Assumes a monospace glyph advance of about 0.6 of the font size; at 270 px that
                // is about 43 characters per line.
                var maxCharsPerLine = (int)Math.Floor((width - margin * 2) / (bodyFontSize * 0.6f));
                // Can be zero or negative for very small widths, in which case SplitLines yields
                // nothing and the card is blank.
                var linesAvailable = (int)Math.Floor((height - textBoxTop - margin) / lineHeight);
                var lines = SplitLines(preview, linesAvailable, maxCharsPerLine);

                var y = textBoxTop;
                foreach (var line in lines)
                {
                    canvas.DrawText(line, margin, y, font, paint);
                    y += lineHeight;
                }
            }

            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, quality: 100);
            encoded.SaveTo(output);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Mono text reads cleanest for lines of varying length. Prefer well-known monospaced families before
    // falling back to whatever the OS has.
    private static SKTypeface ResolveMonospaceTypeface()
    {
        string[] candidates =
        [
            "Consolas",            // Windows
            "Cascadia Mono",       // Windows modern
            "Menlo",               // macOS
            "DejaVu Sans Mono",    // Linux
            "Liberation Mono",     // Linux
            "Courier New",         // generic fallback
            "Monospace",
        ];
        foreach (var name in candidates)
        {
            // The lookup answers an absent family with a fallback typeface, so only a typeface
            // of the asked family is taken; the Default typeface is the final fallback.
            var tf = SKTypeface.FromFamilyName(name);
            if (tf is not null && string.Equals(tf.FamilyName, name, StringComparison.OrdinalIgnoreCase))
                return tf;
        }
        return SKTypeface.Default;
    }

    private static IEnumerable<string> SplitLines(string text, int maxLines, int maxCharsPerLine)
    {
        if (string.IsNullOrEmpty(text) || maxLines <= 0 || maxCharsPerLine <= 0)
            yield break;

        // Normalize line endings, then wrap long logical lines at maxCharsPerLine.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var logicalLines = normalized.Split('\n');
        var produced = 0;
        foreach (var raw in logicalLines)
        {
            if (produced >= maxLines)
                yield break;

            // Tabs expand to four spaces before measuring, so the width check matches what is
            // drawn.
            var clean = raw.Replace("\t", "    ").TrimEnd();
            if (clean.Length <= maxCharsPerLine)
            {
                yield return clean;
                produced++;
                continue;
            }

            for (var offset = 0; offset < clean.Length && produced < maxLines; offset += maxCharsPerLine)
            {
                var take = Math.Min(maxCharsPerLine, clean.Length - offset);
                var chunk = clean.Substring(offset, take);
                // Every wrapped segment but the last swaps its final character for an ellipsis, so
                // that character is not shown; a one-character line keeps its character.
                if (offset + take < clean.Length)
                    chunk = chunk.Substring(0, Math.Max(1, chunk.Length - 1)) + "…";
                yield return chunk;
                produced++;
            }
        }
    }
}
