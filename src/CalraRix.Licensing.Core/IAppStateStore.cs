using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// A small key/value store for desktop UI preferences. Not for trial state
/// and not the same as <see cref="ITrialStateStore"/>.
/// </summary>
public interface IAppStateStore
{
    /// <summary>
    /// The result is nullable, so callers must handle null. SetAsync likewise accepts a null value.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
