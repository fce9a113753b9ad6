using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Persistent store for the trial state.
/// </summary>
public interface ITrialStateStore
{
    /// <summary>
    /// Null means no trial state exists yet. TrialService then starts the trial at the current
    /// time.
    /// </summary>
    Task<TrialState?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(TrialState state, CancellationToken cancellationToken = default);
}
