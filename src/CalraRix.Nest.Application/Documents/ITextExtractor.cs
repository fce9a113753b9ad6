namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// mimeType picks the parsing path, so pass the stored document's MIME type and not one guessed
/// from the file name.
/// </summary>
public interface ITextExtractor
{
    // Extracts plain text from a document stream of the given MIME type.
    Task<TextExtractionResult> ExtractAsync(Stream content, string mimeType, CancellationToken cancellationToken = default);
}
