namespace CalraRix.Nest.Application.Time;

/// <summary>
/// Minimal injectable clock so report timestamps are deterministic in tests.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Always read through this interface rather than DateTimeOffset.UtcNow, so tests can fix the
    /// time.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
