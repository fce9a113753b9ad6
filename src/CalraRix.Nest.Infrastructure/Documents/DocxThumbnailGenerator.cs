using CalraRix.Nest.Application.Documents;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Renders a real first-page snapshot of a .docx file for the card grid: the
/// document's genuine opening text (headings, paragraphs) drawn on an
/// off-white page — the spreadsheet list preview's register — scaled to
/// <paramref name="targetWidthPx"/>. The body text comes from the same
/// word/document.xml extraction the search service uses
/// (<see cref="DocxTextReader"/>), so the snapshot always shows what the file
/// actually says rather than a "Word document" label. It returns as soon
/// as any PNG is produced — the text is clipped to the page, so the opening lines
/// of the text are always the visible ones. A file that yields no readable
/// text is drawn as an empty page.
/// </summary>
public sealed class DocxThumbnailGenerator : IThumbnailGenerator
{
    /// <summary>Bump when the rendering changes materially.</summary>
    public const string EngineVersion = "Docx/preview/v2";

    public async Task<bool> TryGenerateAsync(
        Stream sourceStream,
        Stream outputPng,
        int targetWidthPx,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceStream);
        ArgumentNullException.ThrowIfNull(outputPng);
        if (targetWidthPx <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetWidthPx));
        }

        string preview;
        try
        {
            preview = await DocxTextReader.ReadAsync(sourceStream, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Unreadable files still get a thumbnail: an empty page rather than a failure.
            preview = string.Empty;
        }

        // Drawing is CPU-bound, so it runs off the caller's context; cancellation only stops it if
        // it hasn't started yet.
        return await Task.Run(
                () => Draw(preview, outputPng, targetWidthPx),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static bool Draw(string preview, Stream output, int width)
    {
        try
        {
            const double pageAspect = 3d / 4d;
            // 3:4 page, e.g. width 480 gives height 360.
            var height = (int)Math.Round(width * pageAspect);

            // Register proportions of the shared list-preview template, in
            // px at the default 480px width: 24px margins, a 48px heading
            // block, then ~20px body lines at ~26px line height.
            var pad = width * 0.05f;
            var headingSize = width * 0.1f;
            var bodySize = width * 0.041f;
            var lineHeight = bodySize * 1.32f;
            // At 480px: pad 24, heading 48, body 19.68, so the first baseline sits at 115.68 with
            // no heading drawn yet, only space left for one.
            var bodyTop = pad * 2f + headingSize + bodySize;

            using var bitmap = new SKBitmap(
                new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(new SKColor(250, 248, 242));

                using var typeface = ResolveSansTypeface(false);
                using var bodyFont = new SKFont(
                    typeface, bodySize, 1f, 0f);
                using var paint = new SKPaint
                {
                    Color = new SKColor(51, 51, 51),
                    IsAntialias = true,
                };

                // Text is clipped to the page — no ellipsis, never an empty
                // body canvas while text exists.
                var maxChars = (int)Math.Floor((width - pad * 2f) / (bodySize * 0.55f));
                // At 480px: floor((360 - 115.68 - 24) / 25.98) = 8 lines; a tiny width can give
                // zero, which draws an empty page.
                var maxLines = (int)Math.Floor((height - bodyTop - pad) / lineHeight);
                var lines = SplitLines(preview, maxLines, maxChars);
                var y = bodyTop;
                foreach (var line in lines)
                {
                    canvas.DrawText(line, pad, y, bodyFont, paint);
                    y += lineHeight;
                }
            }

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            data.SaveTo(output);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static SKTypeface ResolveSansTypeface(bool bold)
    {
        // Mirrors the family fallback chain used elsewhere.
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        string[] families =
        {
            "Segoe UI",
            "Inter",
            "Helvetica",
            "Arial",
            "DejaVu Sans",
        };

        foreach (var family in families)
        {
            if (SKTypeface.FromFamilyName(family, style) is { } typeface)
            {
                return typeface;
            }
        }

        // The shared default typeface is returned here and disposed by the caller's using.
        return SKTypeface.Default;
    }

    /// <summary>
    /// Splits text into display lines: newlines preserved, tabs folded to a
    /// wider gap, and over-long lines wrapped at a word boundary near
    /// <paramref name="maxCharsPerLine"/>; capped at <paramref name="maxLines"/>.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text, int maxLines, int maxCharsPerLine)
    {
        if (string.IsNullOrEmpty(text) || maxLines <= 0 || maxCharsPerLine <= 0)
        {
            yield break;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var rawLines = normalized.Split('\n');
        var produced = 0;

        foreach (var raw in rawLines)
        {
            if (produced >= maxLines)
            {
                yield break;
            }

            // Tabs aren't rendered by plain text drawing — fold to a gap.
            var clean = raw.Replace("\t", "    ").TrimEnd();
            // Blank lines still use a slot, which keeps paragraph spacing visible.
            if (clean.Length == 0)
            {
                yield return string.Empty;
                produced++;
                continue;
            }

            if (clean.Length <= maxCharsPerLine)
            {
                yield return clean;
                produced++;
                continue;
            }

            // Wrap at the last space within the limit, hard-break otherwise.
            var offset = 0;
            while (offset < clean.Length && produced < maxLines)
            {
                var take = Math.Min(maxCharsPerLine, clean.Length - offset);
                var end = offset + take;
                if (end < clean.Length)
                {
                    var space = clean.LastIndexOf(' ', end - 1, take);
                    // Breaks at a space only past half the limit, so a line isn't cut very short;
                    // otherwise it hard-breaks mid-word, e.g. limit 39 needs a space after offset
                    // 19.
                    if (space > offset + (maxCharsPerLine / 2))
                    {
                        take = space - offset;
                    }
                }

                yield return clean.Substring(offset, take).TrimEnd();
                produced++;
                offset += take;
                // Leading spaces after a break are skipped so continuation lines start flush left.
                while (offset < clean.Length && clean[offset] == ' ')
                {
                    offset++;
                }
            }
        }
    }
}
