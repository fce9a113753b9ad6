using CalraRix.Nest.Application.Time;

namespace CalraRix.Nest.Infrastructure.Time;

/// <summary>The machine's clock, in UTC.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
