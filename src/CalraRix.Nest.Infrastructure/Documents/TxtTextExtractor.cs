using System.Text;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Plain .txt extraction - StreamReader with encoding auto-detect (handles UTF-8 BOM natively; falls back to UTF-8),
/// then a trim. The most trivial engine - no special handling beyond encoding detection.
/// </summary>
public sealed class TxtTextExtractor : ITextExtractor
{
    private const string EngineName = "Txt";
    private const string TextMimeType = "text/plain";

    /// <summary>
    /// Extractor version stamp - a persistent fact: bump it whenever the
    /// extraction output changes, to chase the derived data that came out of this extractor.
    /// </summary>
    public const string EngineVersion = "Txt/utf8+bom/v1";

    public async Task<TextExtractionResult> ExtractAsync(Stream content, string mimeType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Any other MIME type is left untouched, so a dispatcher can try other extractors.
        if (!string.Equals(mimeType, TextMimeType, StringComparison.OrdinalIgnoreCase))
            return new TextExtractionResult(TextExtractionStatus.Deferred, string.Empty, EngineName);

        try
        {
            // leaveOpen keeps the caller's stream alive; the caller owns and disposes it.
            using var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
            var sb = new StringBuilder();
            var buffer = new char[8192];
            int read;
            // Reading stops once just over 500,000 characters are held; the last 8192-character
            // read can overshoot this, and the result is not trimmed back to it.
            while (sb.Length < ExtractedTextLimits.MaxCharacters + 1 && (read = await reader.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                sb.Append(buffer, 0, read);
            }

            var cleaned = sb.ToString().Trim();
            return new TextExtractionResult(
                string.IsNullOrEmpty(cleaned) ? TextExtractionStatus.NoText : TextExtractionStatus.Complete,
                cleaned,
                EngineName);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // The error detail is dropped on purpose; callers see only the Failed status.
            return new TextExtractionResult(TextExtractionStatus.Failed, string.Empty, EngineName);
        }
    }
}
