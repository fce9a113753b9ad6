/*
 * Holds the library's first page of recent documents as list rows, plus the detail for the
 * selected row. LoadAsync fills the list, and selecting a row builds a fresh detail view model for
 * it.
 */
using System.Collections.ObjectModel;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Infrastructure.Composition;

namespace CalraRix.Nest.Desktop.ViewModels;

/// <summary>
/// The document list of the library and the detail of the selected document.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Preview length for the list descriptions, longer than the 80 characters the console example
    /// uses.
    /// </summary>
    private const int PreviewChars = 200;

    private readonly NestComposition _nest;
    private DocumentListItemViewModel? _selectedDocument;
    private DocumentDetailViewModel? _detail;

    public MainWindowViewModel(NestComposition nest)
    {
        _nest = nest;
    }

    public ObservableCollection<DocumentListItemViewModel> Documents { get; } = [];

    public DocumentListItemViewModel? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            // The detail is rebuilt only when the selection really changes. Reselecting the same
            // row keeps its detail.
            if (SetField(ref _selectedDocument, value))
            {
                // Clearing the selection drops the detail.
                Detail = value is null ? null : new DocumentDetailViewModel(value, _nest);
                // Tag suggestions load without being awaited. The setter returns first, and
                // TagSuggestions updates when the query finishes.
                _ = Detail?.LoadTagSuggestionsAsync();
            }
        }
    }

    public DocumentDetailViewModel? Detail
    {
        get => _detail;
        private set => SetField(ref _detail, value);
    }

    /// <summary>Loads the first page of the most recent documents.</summary>
    public async Task LoadAsync()
    {
        var documents = await _nest.Documents.ListRecentWithPreviewsAsync(DocumentPaging.PageSize, PreviewChars);
        // The list is cleared before refilling, so calling LoadAsync again replaces the rows
        // instead of appending.
        Documents.Clear();
        foreach (var document in documents)
        {
            Documents.Add(new DocumentListItemViewModel(document, _nest.Thumbnails));
        }
    }
}
