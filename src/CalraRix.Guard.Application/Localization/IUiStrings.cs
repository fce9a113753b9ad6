namespace CalraRix.Guard.Application.Localization;

/// <summary>
/// The user-facing strings of Guard, looked up by key.
/// </summary>
public interface IUiStrings
{
    string Get(string key);

    /// <summary>The string under <paramref name="key"/> with <paramref name="args"/> filled in.</summary>
    string Format(string key, params object[] args);
}
