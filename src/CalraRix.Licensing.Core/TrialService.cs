using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Default <see cref="ITrialService"/>. Performs rollback mitigation using the
/// persistent install state and the high-water mark.
/// </summary>
public sealed class TrialService : ITrialService
{
    private readonly ILicensePolicy _policy;
    private readonly ITrialStateStore _store;
    private readonly IClock _clock;

    public TrialService(ILicensePolicy policy, ITrialStateStore store, IClock clock)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public async Task<TrialEvaluation> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        // Read once so every comparison and the saved state use the same instant.
        DateTimeOffset now = _clock.UtcNow;

        TrialState? state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);

        if (state is null)
        {
            // First run. Start the trial now.
            TrialState fresh = new(now, now);
            // A failed save is ignored here, so the verdict is TrialActive either way.
            await TrySaveAsync(fresh, cancellationToken).ConfigureAwait(false);
            return new TrialEvaluation(
                LicenseStatus.TrialActive,
                fresh,
                now + _policy.TrialDuration);
        }

        // Example: a 30-day duration with a start at T gives an expiry of T + 30 days.
        DateTimeOffset expiresUtc = state.TrialStartedUtc + _policy.TrialDuration;

        // A stored trial start that lies in the future by more than the
        // tolerance means the system time has been moved backwards since the
        // trial began. The stored state is kept and the time is reported as
        // inconsistent.
        if (now < state.TrialStartedUtc - _policy.ClockRollbackTolerance)
        {
            return new TrialEvaluation(
                LicenseStatus.TrialTimeInconsistent,
                state,
                expiresUtc);
        }

        // The high-water mark is LastSeenUtc capped at expiry. Example: with expiry E, last seen
        // at E + 5 days and a 1-hour tolerance, a now earlier than E − 1 hour is inconsistent.
        DateTimeOffset high = state.LastSeenUtc < expiresUtc ? state.LastSeenUtc : expiresUtc;

        // Rollback detection: now is before our high-water mark
        // by more than the tolerance. That is a credible indication that the
        // system time has been moved backwards since the last run.
        if (now < high - _policy.ClockRollbackTolerance)
        {
            return new TrialEvaluation(
                LicenseStatus.TrialTimeInconsistent,
                state,
                expiresUtc);
        }

        // Advance the high-water mark only when time moves forwards.
        if (now > state.LastSeenUtc)
        {
            // LastSeenUtc never moves backwards, so a dip within tolerance keeps the earlier mark.
            TrialState advanced = state with { LastSeenUtc = now };
            await TrySaveAsync(advanced, cancellationToken).ConfigureAwait(false);
            state = advanced;
        }

        // Expiry is exclusive. When now equals expiresUtc, the trial is already TrialExpired.
        return new TrialEvaluation(
            now < expiresUtc ? LicenseStatus.TrialActive : LicenseStatus.TrialExpired,
            state,
            expiresUtc);
    }

    private async Task TrySaveAsync(TrialState state, CancellationToken cancellationToken)
    {
        try
        {
            await _store.SaveAsync(state, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates. Only other save failures are swallowed.
            throw;
        }
        catch
        {
            // A failed save does not fail the evaluation. The caller still gets
            // the computed verdict.
        }
    }
}
