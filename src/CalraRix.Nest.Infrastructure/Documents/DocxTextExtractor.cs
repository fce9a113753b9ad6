using System.IO.Compression;
using System.Text;
using System.Xml;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Pulls plain text out of a .docx (Office Open XML) container by reading the
/// <c>word/document.xml</c> entry inside the zip and concatenating every
/// <c>&lt;w:t&gt;</c> element. Structure markup (paragraph borders, run
/// properties, fonts) is never emitted because only text nodes are kept.
///
/// Synchronous zip open + async content read, with a defensive inner cap on extracted length
/// as a final guard against a crafted zip with a valid entry name but a
/// pathological element structure.
/// </summary>
public sealed class DocxTextExtractor : ITextExtractor
{
    private const string EngineName = "Docx";
    private const string DocxMimeType =
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    /// <summary>Format/extractor revision. Bump if the extraction logic changes materially.</summary>
    public const string EngineVersion = "Docx/openxml+w:t/v1";

    public async Task<TextExtractionResult> ExtractAsync(
        Stream content,
        string mimeType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Any other MIME type is Deferred so the composite moves on to the next extractor.
        if (!string.Equals(mimeType, DocxMimeType, StringComparison.OrdinalIgnoreCase))
        {
            return new TextExtractionResult(
                TextExtractionStatus.Deferred,
                string.Empty,
                EngineName);
        }

        try
        {
            var text = await DocxTextReader.ReadAsync(content, cancellationToken).ConfigureAwait(false);
            return new TextExtractionResult(
                string.IsNullOrEmpty(text) ? TextExtractionStatus.NoText : TextExtractionStatus.Complete,
                text,
                EngineName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, while every other failure, including a corrupt zip or
            // malformed XML, becomes Failed.
            throw;
        }
        catch
        {
            return new TextExtractionResult(
                TextExtractionStatus.Failed,
                string.Empty,
                EngineName);
        }
    }
}

/// <summary>
/// Shared .docx body text reader, used by both
/// <see cref="DocxTextExtractor"/> (search body) and
/// <see cref="DocxThumbnailGenerator"/> (card preview). Centralising the
/// zip-open + XML-parse path means the two callers can never drift apart in
/// how they interpret the document.
/// </summary>
internal static class DocxTextReader
{
    /// <summary>
    /// Path of the main document part inside an Office Open XML zip.
    /// </summary>
    private const string DocumentEntryPath = "word/document.xml";

    /// <summary>
    /// Defensive cap on extracted characters. Real .docx body text is far
    /// below this; it exists only to bound a pathological/crafted zip.
    /// </summary>
    private const long MaxXmlCharacters = 16_000_000;

    /// <summary>
    /// Reads the document body of an already-buffered .docx zip stream.
    /// Returns the concatenated text in document order, paragraphs separated
    /// by <c>\n</c>, a single space between adjacent <c>&lt;w:t&gt;</c>
    /// elements within a paragraph. Returns an empty string if the zip has
    /// no <c>word/document.xml</c> entry (a structurally off container,
    /// not an error).
    /// </summary>
    public static async Task<string> ReadAsync(
        Stream zipStream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(zipStream);

        Stream readable;
        bool disposeReadable;
        if (zipStream.CanSeek)
        {
            // Rewound because an earlier reader may have consumed the same stream; the caller's
            // stream is left open.
            zipStream.Position = 0;
            readable = zipStream;
            disposeReadable = false;
        }
        else
        {
            // ZipArchive needs a seekable stream, so a forward-only source is copied into memory
            // first; this buffer is owned here and disposed below.
            var buffer = new MemoryStream();
            await zipStream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            buffer.Position = 0;
            readable = buffer;
            disposeReadable = true;
        }

        try
        {
            // leaveOpen keeps the caller's stream usable after the archive is disposed.
            using var zip = new ZipArchive(readable, ZipArchiveMode.Read, leaveOpen: true);
            var entry = zip.GetEntry(DocumentEntryPath);
            if (entry is null)
            {
                return string.Empty;
            }

            await using var entryStream = entry.Open();
            return await ExtractTextAsync(entryStream, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (disposeReadable)
            {
                await readable.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task<string> ExtractTextAsync(Stream xmlStream, CancellationToken cancellationToken)
    {
        var settings = new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = false,
            MaxCharactersInDocument = MaxXmlCharacters,
        };

        using var reader = XmlReader.Create(xmlStream, settings);
        var sb = new StringBuilder();

        // Set after a text element is read, since that read already leaves the reader on the next
        // node.
        var onNextNode = false;
        while (onNextNode || await reader.ReadAsync().ConfigureAwait(false))
        {
            onNextNode = false;
            cancellationToken.ThrowIfCancellationRequested();

            // Defensive cap: once the accumulated text far exceeds any
            // realistic search-relevant length, stop reading.
            if (sb.Length >= ExtractedTextLimits.MaxCharacters + 1)
            {
                break;
            }

            switch (reader.NodeType)
            {
                // Matched on local name only, so any namespace's "t", "br", "cr" or "tab" counts;
                // an empty self-closing element adds nothing.
                case XmlNodeType.Element when reader.LocalName == "t":
                    if (reader.IsEmptyElement)
                    {
                        break;
                    }
                    sb.Append(await reader.ReadElementContentAsStringAsync().ConfigureAwait(false));
                    onNextNode = true;
                    break;
                case XmlNodeType.Element when reader.LocalName == "br" || reader.LocalName == "cr":
                    sb.Append('\n');
                    break;
                case XmlNodeType.Element when reader.LocalName == "tab":
                    sb.Append('\t');
                    break;
                // Every closing paragraph adds a newline, so empty paragraphs become blank lines
                // until the final Trim removes leading and trailing ones.
                case XmlNodeType.EndElement when reader.LocalName == "p":
                    sb.Append('\n');
                    break;
            }
        }

        return sb.ToString().Trim();
    }
}
