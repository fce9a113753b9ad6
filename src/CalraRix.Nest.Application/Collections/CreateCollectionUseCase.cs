/*
 * Use case that creates a named collection. It passes the write check, reads the current UTC time
 * from the clock, and returns the repository's task, whose result is the new collection.
 */
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Time;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Collections;

public sealed class CreateCollectionUseCase
{
    private readonly ICollectionRepository _repository;
    private readonly IClock _clock;
    private readonly IAppAccessPolicy _accessPolicy;

    public CreateCollectionUseCase(ICollectionRepository repository, IClock clock, IAppAccessPolicy accessPolicy)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public Task<Collection> ExecuteAsync(string name, CancellationToken cancellationToken = default)
    {
        _accessPolicy.RequireWrite(nameof(CreateCollectionUseCase));
        // The name is passed on as given, so any rules on empty or repeated names rest with the
        // repository.
        return _repository.CreateAsync(name, _clock.UtcNow, cancellationToken);
    }
}
