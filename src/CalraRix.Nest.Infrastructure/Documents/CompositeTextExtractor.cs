/*
 * Asks each wrapped extractor in turn, in constructor order, and returns the first result whose
 * status is not Deferred, so a Failed or NoText result also ends the search. If every extractor
 * defers, or the list is empty, it answers Deferred with empty text under its own engine name.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Tries a list of extractors in order, returning the first that handles the MIME type.
/// </summary>
public sealed class CompositeTextExtractor : ITextExtractor
{
    private const string EngineName = "Composite";

    private readonly IReadOnlyList<ITextExtractor> _extractors;

    public CompositeTextExtractor(IEnumerable<ITextExtractor> extractors, string engineVersion)
    {
        ArgumentNullException.ThrowIfNull(extractors);
        ArgumentNullException.ThrowIfNull(engineVersion);
        // Materialised once, so a lazy sequence is not enumerated again on every call and the
        // order stays fixed.
        _extractors = extractors.ToArray();
        EngineVersion = engineVersion;
    }

    public string EngineVersion { get; }

    public async Task<TextExtractionResult> ExtractAsync(
        Stream content,
        string mimeType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        foreach (var extractor in _extractors)
        {
            // Every extractor gets the same stream, and this loop does not rewind it between
            // attempts.
            var result = await extractor.ExtractAsync(content, mimeType, cancellationToken).ConfigureAwait(false);
            if (result.Status != TextExtractionStatus.Deferred)
            {
                return result;
            }
        }

        return new TextExtractionResult(
            TextExtractionStatus.Deferred,
            string.Empty,
            EngineName);
    }
}
