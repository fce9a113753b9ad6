using System;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Production clock backed by <see cref="DateTimeOffset.UtcNow"/>.
/// Tests supply their own <see cref="IClock"/>.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Each read may return a new instant, so callers capture it once per evaluation.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
