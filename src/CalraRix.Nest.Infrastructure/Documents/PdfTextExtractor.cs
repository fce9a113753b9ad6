using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using Docnet.Core;
using Docnet.Core.Models;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// A PDF's own text layer, read page by page by PDFium through Docnet.Core. A scanned PDF has no text
/// layer and comes back NoText, so OCR decides what happens to it. Docnet.Core does not give the
/// document's title, so <see cref="TextExtractionResult.PdfTitle"/> stays null and the file name is used.
/// </summary>
public sealed class PdfTextExtractor : ITextExtractor
{
    private const string EngineName = "Pdf";
    private const string PdfMimeType = "application/pdf";

    /// <summary>Extractor version stamp: bump it whenever the extraction output changes.</summary>
    public const string EngineVersion = "Pdf/pdfium-text/v1";

    public async Task<TextExtractionResult> ExtractAsync(Stream content, string mimeType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Any other MIME type is left untouched, so a dispatcher can try other extractors.
        if (!string.Equals(mimeType, PdfMimeType, StringComparison.OrdinalIgnoreCase))
            return new TextExtractionResult(TextExtractionStatus.Deferred, string.Empty, EngineName);

        try
        {
            // PDFium opens a document from memory; the caller's stream stays open.
            using var buffer = new MemoryStream();
            await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            using var reader = DocLib.Instance.GetDocReader(buffer.ToArray(), new PageDimensions(1.0));
            var pages = new List<string>();
            for (var i = 0; i < reader.GetPageCount(); i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var page = reader.GetPageReader(i);
                pages.Add(page.GetText());
            }

            var cleaned = string.Join('\n', pages).Trim();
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
            // An unreadable or encrypted PDF is Failed; the import still records the document.
            return new TextExtractionResult(TextExtractionStatus.Failed, string.Empty, EngineName);
        }
    }
}
