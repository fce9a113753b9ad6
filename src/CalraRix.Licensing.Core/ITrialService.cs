using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Computes the current trial state and detects rollback attempts.
/// Persists small state transitions through <see cref="ITrialStateStore"/>.
/// </summary>
public interface ITrialService
{
    /// <summary>
    /// TrialService may save state during this call, yet still returns a verdict when saving fails.
    /// It always sets ExpiresUtc.
    /// </summary>
    Task<TrialEvaluation> EvaluateAsync(CancellationToken cancellationToken = default);
}
