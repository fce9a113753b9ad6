namespace CalraRix.Nest.Application;

/// <summary>
/// Tiny key/value store for volatile UI state.
/// </summary>
public interface IAppStateStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// SetAsync accepts null as a value, and GetAsync may return null.
    /// </summary>
    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
