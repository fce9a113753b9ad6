/*
 * Use case that renames a collection by id, passing the new name and the clock's current UTC time
 * to the repository after the write check.
 */
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Collections;

public sealed class RenameCollectionUseCase
{
    private readonly ICollectionRepository _repository;
    private readonly IClock _clock;
    private readonly IAppAccessPolicy _accessPolicy;

    public RenameCollectionUseCase(ICollectionRepository repository, IClock clock, IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public Task ExecuteAsync(GroupId id, string newName, CancellationToken cancellationToken = default)
    {
        _accessPolicy.RequireWrite(nameof(RenameCollectionUseCase));
        // The time is read once per call, after the check, and handed to the repository together
        // with the name exactly as given.
        return _repository.RenameAsync(id, newName, _clock.UtcNow, cancellationToken);
    }
}
