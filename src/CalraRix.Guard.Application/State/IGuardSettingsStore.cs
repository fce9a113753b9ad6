namespace CalraRix.Guard.Application.State;

/// <summary>
/// Guard's persisted user settings, as string values under string keys.
/// </summary>
public interface IGuardSettingsStore
{
    /// <summary>The stored value, or <c>null</c> when the key was never set.</summary>
    string? GetSetting(string key);

    void SetSetting(string key, string value);
}
