namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// One generator per file kind; EnsureThumbnailsUseCase picks it by the document's FileKind.
/// </summary>
public interface IThumbnailGenerator
{
    /// <summary>
    /// Renders the document's first page and writes a PNG to <paramref name="outputPng"/>, fit to <paramref name="targetWidthPx"/>.
    /// Returns true on success; false if extraction-worthy pages exist but rendering failed (e.g. corrupt PDF, OS engine refused).
    /// Throws <see cref="OperationCanceledException"/> if <paramref name="cancellationToken"/> fires.
    /// Caller is responsible for stream lifetime - the method must not dispose <paramref name="outputPng"/>.
    /// </summary>
    Task<bool> TryGenerateAsync(Stream sourceStream, Stream outputPng, int targetWidthPx, CancellationToken cancellationToken = default);
}
