/*
 * Use case that records a document's membership in a collection, stamped with the time from the
 * injected clock. It passes the write check first, then hands the document, collection and
 * timestamp to the collection repository and returns that repository task unchanged.
 */
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Collections;

/// <summary>Adds a document to a collection.</summary>
public sealed class AssignDocumentToCollectionUseCase
{
    private readonly ICollectionRepository _repository;
    private readonly IClock _clock;
    private readonly IAppAccessPolicy _accessPolicy;

    public AssignDocumentToCollectionUseCase(ICollectionRepository repository, IClock clock, IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public Task ExecuteAsync(
        DocumentId documentId,
        GroupId collectionId,
        CancellationToken cancellationToken = default)
    {
        // Runs before the repository call, so if the check throws, no membership is written.
        _accessPolicy.RequireWrite(nameof(AssignDocumentToCollectionUseCase));
        return _repository.AddMembershipAsync(documentId, collectionId, _clock.UtcNow, cancellationToken);
    }
}
