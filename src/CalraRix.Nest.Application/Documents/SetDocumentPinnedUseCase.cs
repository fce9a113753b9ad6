/*
 * Sets or clears a document's pinned flag in the repository once the access policy allows writing;
 * the search index is not touched.
 */
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Pins or unpins a document.
/// </summary>
public sealed class SetDocumentPinnedUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly Licensing.IAppAccessPolicy _accessPolicy;

    public SetDocumentPinnedUseCase(IDocumentRepository repository, Licensing.IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public async Task ExecuteAsync(DocumentId id, bool pinned, CancellationToken cancellationToken = default)
    {
        // The write check runs first, so a refused caller stops before the repository is reached.
        _accessPolicy.RequireWrite(nameof(SetDocumentPinnedUseCase));
        await _repository.SetPinnedAsync(id, pinned, cancellationToken).ConfigureAwait(false);
    }
}
