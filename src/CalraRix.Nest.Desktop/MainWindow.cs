/*
 * Builds in code the visual tree for one list entry: a three-column grid with a thumbnail, a text
 * column and a row of status badges. Every shown value is bound by path to whatever data context
 * the entry is later given, so one tree shape serves any item. Brushes come from resource bindings
 * that keep tracking their keys, and badge captions come from a markup extension evaluated with
 * the caller's service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CalraRix.Nest.Desktop.Converters;
using CalraRix.Nest.Desktop.Localization;

namespace CalraRix.Nest.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The service provider is only passed on to the badges for their captions. The outer columns
    /// size to their content, and the middle column takes the remaining width, which is what lets
    /// the text column trim with ellipses.
    /// </summary>
    private static Control BuildListItem(IServiceProvider services)
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };

        root.Children.Add(BuildThumbnail());
        root.Children.Add(BuildDetails());

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badges, 2);
        // The resource prefix and the visibility path are separate arguments. Here the
        // "UnsavedBadge" brushes pair with the HasUnsavedEdits flag, while the next badge uses
        // "NeedsReview" for both.
        badges.Children.Add(BuildStatusBadge("UnsavedBadge", "HasUnsavedEdits", "list.item.unsavedEdits", services));
        badges.Children.Add(BuildStatusBadge("NeedsReview", "NeedsReview", "list.item.needsReview", services));
        root.Children.Add(badges);

        return root;
    }

    private static Control BuildThumbnail()
    {
        var frame = new Border
        {
            Width = 56,
            Height = 72,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
        };
        Grid.SetColumn(frame, 0);
        BindResource(frame, Border.BackgroundProperty, "ThumbnailPlaceholderBrush");
        BindResource(frame, Border.BorderBrushProperty, "ListBorderBrush");

        var content = new Panel();

        // UniformToFill fills the 56 by 72 frame and crops any overflow, which the frame's
        // ClipToBounds keeps inside its rounded corners. DownOnly stops small images from being
        // enlarged, so they stay centred over the placeholder brush.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        image.Bind(Image.SourceProperty, new Binding("ThumbnailPath") { Converter = PathToBitmapConverter.Instance });
        content.Children.Add(image);

        // The kind badge is added to the Panel after the image, so it is drawn on top of it in the
        // top-left corner.
        var kindBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(3),
            Padding = new Thickness(4, 1, 4, 1),
            CornerRadius = new CornerRadius(3),
        };
        kindBadge.Bind(Border.BackgroundProperty, new Binding("Kind") { Converter = KindBadgeBrushConverter.Instance });

        var kindText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
        };
        kindText.Bind(TextBlock.TextProperty, new Binding("Kind"));
        kindBadge.Child = kindText;
        content.Children.Add(kindBadge);

        frame.Child = content;
        return frame;
    }

    private static Control BuildDetails()
    {
        var details = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var path = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Consolas, 'Courier New', monospace"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        BindResource(path, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        details.Children.Add(path);

        var description = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(description, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        details.Children.Add(description);

        return details;
    }

    private static Control BuildStatusBadge(string resourcePrefix, string visibilityPath, string textKey, IServiceProvider services)
    {
        var badge = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Keys are built by concatenation: for example, "UnsavedBadge" gives
        // "UnsavedBadgeBackgroundBrush", "UnsavedBadgeBorderBrush" and
        // "UnsavedBadgeForegroundBrush".
        BindResource(badge, Border.BackgroundProperty, resourcePrefix + "BackgroundBrush");
        BindResource(badge, Border.BorderBrushProperty, resourcePrefix + "BorderBrush");
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var text = new TextBlock { FontSize = 11 };
        SetLocalizedText(text, textKey, services);
        BindResource(text, TextBlock.ForegroundProperty, resourcePrefix + "ForegroundBrush");
        badge.Child = text;

        return badge;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable, rather than doing a one-time lookup, lets the
        // property update whenever the key resolves to a different value, such as after the
        // control joins the tree or after resources change.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static void SetLocalizedText(TextBlock textBlock, string key, IServiceProvider services)
    {
        // ProvideValue may return either a binding or a plain value, and both are handled. A
        // binding keeps the text following its source. Any other value is copied once through
        // ToString, and a null result leaves the text null.
        var value = new TExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
        {
            textBlock.Bind(TextBlock.TextProperty, binding);
        }
        else
        {
            textBlock.Text = value?.ToString();
        }
    }
}
