/*
 * Use case that deletes a collection by id after the write check. Unlike create and rename it
 * needs no clock, since the repository's delete takes no timestamp.
 */
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Application.Licensing;

namespace CalraRix.Nest.Application.Collections;

public sealed class DeleteCollectionUseCase
{
    private readonly ICollectionRepository _repository;
    private readonly IAppAccessPolicy _accessPolicy;

    public DeleteCollectionUseCase(ICollectionRepository repository, IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public Task ExecuteAsync(GroupId id, CancellationToken cancellationToken = default)
    {
        // If this check throws, the repository delete is never reached.
        _accessPolicy.RequireWrite(nameof(DeleteCollectionUseCase));
        return _repository.DeleteAsync(id, cancellationToken);
    }
}
