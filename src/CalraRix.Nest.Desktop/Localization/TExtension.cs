using System.Resources;

namespace CalraRix.Nest.Desktop.Localization;

/// <summary>
/// Looks up a UI string by key in Strings.resx; an unknown key gives the key itself.
/// </summary>
public sealed class TExtension
{
    private static readonly ResourceManager Strings =
        new("CalraRix.Nest.Desktop.Localization.Strings", typeof(TExtension).Assembly);

    public TExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public object? ProvideValue(IServiceProvider serviceProvider)
        => Strings.GetString(Key) ?? Key;
}
