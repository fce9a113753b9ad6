using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Builds the cached thumbnail of a document from its stored file, with the generator registered
/// for its file kind. Kinds without a generator get no thumbnail.
/// </summary>
public sealed class EnsureThumbnailsUseCase
{
    /// <summary>Width every thumbnail is rendered at.</summary>
    public const int ThumbnailWidthPx = 480;

    private readonly IDocumentStorage _storage;
    private readonly IThumbnailStore _thumbnailStore;
    private readonly IReadOnlyDictionary<FileKind, IThumbnailGenerator> _generators;

    public EnsureThumbnailsUseCase(
        IDocumentStorage storage,
        IThumbnailStore thumbnailStore,
        IReadOnlyDictionary<FileKind, IThumbnailGenerator> generators)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _thumbnailStore = thumbnailStore ?? throw new ArgumentNullException(nameof(thumbnailStore));
        _generators = generators ?? throw new ArgumentNullException(nameof(generators));
    }

    /// <summary>
    /// Returns whether a thumbnail exists afterwards. Without <paramref name="force"/> an existing
    /// thumbnail is kept; a failed rendering leaves no thumbnail file behind.
    /// </summary>
    public async Task<bool> EnsureForAsync(DocumentRecord document, bool force, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!force && _thumbnailStore.Exists(document.Id))
        {
            return true;
        }

        if (!_generators.TryGetValue(document.FileKind, out var generator))
        {
            return _thumbnailStore.Exists(document.Id);
        }

        // A document whose stored file is missing gets no thumbnail; the file itself is left to Relink.
        Stream source;
        try
        {
            source = await _storage.OpenReadAsync(document.StoredRelativePath, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            return false;
        }

        await using var _ = source;
        var generated = false;
        try
        {
            await using var output = await _thumbnailStore.OpenWriteAsync(document.Id, cancellationToken).ConfigureAwait(false);
            generated = await generator.TryGenerateAsync(source, output, ThumbnailWidthPx, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (!generated)
            {
                await _thumbnailStore.DeleteAsync(document.Id, CancellationToken.None).ConfigureAwait(false);
            }
        }

        return generated;
    }
}
