/*
 * Picks the badge brush for a file kind shown in the list. Each kind's colour is a fixed immutable
 * brush, and Other is the fallback.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Desktop.Converters;

/// <summary>
/// Gives the badge colour of a file kind; kinds without their own colour share a grey.
/// </summary>
public sealed class KindBadgeBrushConverter : IValueConverter
{
    /// <summary>
    /// The shared instance for bindings; it keeps no state of its own.
    /// </summary>
    public static readonly KindBadgeBrushConverter Instance = new();

    private static readonly IBrush Other = new ImmutableSolidColorBrush(0xFF6B7280);

    /// <summary>
    /// Keys are FileKind member names compared ignoring case. So both a FileKind value and the
    /// upper-cased text "PDF" from DocumentListItemViewModel.Kind find the Pdf brush.
    /// </summary>
    private static readonly Dictionary<string, IBrush> Brushes = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(FileKind.Pdf)] = new ImmutableSolidColorBrush(0xFFC62828),
        [nameof(FileKind.Docx)] = new ImmutableSolidColorBrush(0xFF1565C0),
        [nameof(FileKind.Txt)] = new ImmutableSolidColorBrush(0xFF546E7A),
        [nameof(FileKind.Jpeg)] = new ImmutableSolidColorBrush(0xFF2E7D32),
        [nameof(FileKind.Png)] = new ImmutableSolidColorBrush(0xFF00897B),
        [nameof(FileKind.Tiff)] = new ImmutableSolidColorBrush(0xFF6A1B9A),
    };

    /// <summary>
    /// The value is matched through ToString(), so an enum or a string works. Null or an unknown
    /// kind gives Other, e.g. Bmp.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && Brushes.TryGetValue(value.ToString()!, out var brush) ? brush : Other;

    /// <summary>
    /// One-way only: converting back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
