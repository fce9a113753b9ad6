namespace CalraRix.Nest.Application.Localization;

/// <summary>
/// Application-scope read-only string resolver for non-UI services that need a
/// user-actionable message but cannot pull platform resources through the UI framework
/// (notably <c>LicenseBannerPresenter</c>). Unknown keys return the bare key
/// (no placeholder) so the offending key name surfaces in the snapshot
/// itself rather than being hidden behind a decorated placeholder.
///
/// Scope is internal typed snapshots only. <c>IUiStrings</c> is not
/// a replacement for <c>IStringLocalizer</c>; it is the smallest DI shape that lets
/// the snapshot body resolve code text per the active culture at append time.
/// </summary>
public interface IUiStrings
{
    /// <summary>Resolves <paramref name="key"/> to the active-culture string, or returns
    /// <paramref name="key"/> unchanged when the key is not defined for the active culture.</summary>
    string Get(string key);

    /// <summary>Formats <paramref name="key"/> through <see cref="string.Format(string, object[])"/>
    /// with <paramref name="args"/>. Returns the formatted value, or <paramref name="key"/> when
    /// the formatted pattern is missing from the active culture.</summary>
    string Format(string key, params object[] args);
}
