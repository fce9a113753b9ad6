using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CalraRix.Nest.Desktop.Localization;
using CalraRix.Nest.Desktop.ViewModels;

namespace CalraRix.Nest.Desktop.Views;

/// <summary>
/// Document detail view.
/// </summary>
public partial class DocumentDetailView : UserControl
{
    public DocumentDetailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the input used to add a new tag. Text and suggestions are bound
    /// to the view model behind the "TagsItems" element.
    /// </summary>
    private AutoCompleteBox CreateNewTagBox()
    {
        var box = new AutoCompleteBox();
        box.Classes.Add("taginput");
        // Direct and Bubble strategies are both registered so the Loaded event is received when
        // the box is first shown.
        box.AddHandler(LoadedEvent, OnNewTagBoxLoaded, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The bindings start at "TagsItems", so the box reaches that element's view model even when
        // its own DataContext differs.
        box.Bind(AutoCompleteBox.TextProperty, new Binding("DataContext.NewTagText")
        {
            Source = TagsItems,
            Mode = BindingMode.TwoWay,
        });
        box.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DataContext.TagSuggestions")
        {
            Source = TagsItems,
        });

        // Contains matches the typed text anywhere in a tag, and MinimumPrefixLength of 1 shows
        // suggestions from the first character.
        box.FilterMode = AutoCompleteFilterMode.Contains;
        box.MinimumPrefixLength = 1;

        // ProvideValue is called with no service provider; the result may be a binding (bound so
        // it follows translation changes) or a plain string, so both cases are handled.
        var placeholder = new TExtension("detail.newTag.placeholder").ProvideValue(null!);
        if (placeholder is BindingBase placeholderBinding)
        {
            box.Bind(AutoCompleteBox.PlaceholderTextProperty, placeholderBinding);
        }
        else
        {
            box.PlaceholderText = placeholder as string;
        }

        box.MinWidth = 160;
        box.FontSize = 12;
        box.BorderThickness = new Thickness(0);
        box.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        box.VerticalAlignment = VerticalAlignment.Center;
        return box;
    }

    private void OnTagsItemsTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        e.NameScope.Get<ContentControl>("PART_NewTagHost").Content = CreateNewTagBox();
    }

    private void OnNewTagBoxLoaded(object? sender, RoutedEventArgs e)
    {
        // Enter adds the typed tag. Handled events are taken too, so a suggestion chosen with Enter
        // is added once the box has copied it into its text.
        var box = (AutoCompleteBox)sender!;
        box.RemoveHandler(KeyDownEvent, OnNewTagBoxKeyDown);
        box.AddHandler(KeyDownEvent, OnNewTagBoxKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnNewTagBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && TagsItems.DataContext is DocumentDetailViewModel viewModel)
        {
            viewModel.AddTag();
        }
    }
}
