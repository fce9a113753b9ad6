/*
 * Use case that unlinks a document from a collection. The write check runs first, then the
 * repository removes that one membership; no clock is involved.
 */
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Collections;

/// <summary>Removes a document from a collection. The document stays in the library.</summary>
public sealed class RemoveDocumentFromCollectionUseCase
{
    private readonly ICollectionRepository _repository;
    private readonly IAppAccessPolicy _accessPolicy;

    public RemoveDocumentFromCollectionUseCase(ICollectionRepository repository, IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public Task ExecuteAsync(
        DocumentId documentId,
        GroupId collectionId,
        CancellationToken cancellationToken = default)
    {
        // Checked first so that a throwing check stops the removal; the repository task is
        // returned without being awaited here.
        _accessPolicy.RequireWrite(nameof(RemoveDocumentFromCollectionUseCase));
        return _repository.RemoveMembershipAsync(documentId, collectionId, cancellationToken);
    }
}
