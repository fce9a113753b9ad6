using System;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Abstraction over wall-clock time so tests can drive the trial state machine
/// deterministically. Real implementations should return UTC.
/// </summary>
public interface IClock
{
    /// <summary>
    /// TrialService reads this once per evaluation and compares it against stored UTC instants.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
