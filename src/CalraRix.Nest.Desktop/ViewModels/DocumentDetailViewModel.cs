using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Composition;

namespace CalraRix.Nest.Desktop.ViewModels;

/// <summary>
/// The selected document: its tags, the new-tag text with the library's tag names as
/// suggestions, and saving the edited tags.
/// </summary>
public sealed class DocumentDetailViewModel : ViewModelBase
{
    private readonly NestComposition _nest;
    private string? _newTagText;
    private IReadOnlyList<string> _tagSuggestions = [];

    public DocumentDetailViewModel(DocumentListItemViewModel item, NestComposition nest)
    {
        Item = item;
        _nest = nest;
    }

    public DocumentListItemViewModel Item { get; }

    public string? NewTagText
    {
        get => _newTagText;
        set => SetField(ref _newTagText, value);
    }

    public IReadOnlyList<string> TagSuggestions
    {
        get => _tagSuggestions;
        private set => SetField(ref _tagSuggestions, value);
    }

    public async Task LoadTagSuggestionsAsync()
    {
        TagSuggestions = await _nest.Documents.GetAllTagNamesAsync();
    }

    /// <summary>
    /// Puts the new-tag text on the document's tags until saved; a blank tag or one the document
    /// already has adds nothing.
    /// </summary>
    public void AddTag()
    {
        var tag = NewTagText?.Trim();
        if (string.IsNullOrEmpty(tag) || Item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        Item.Tags.Add(tag);
        Item.HasUnsavedEdits = true;
        NewTagText = string.Empty;
    }

    public async Task SaveAsync()
    {
        var record = Item.Record;
        var metadata = record.Metadata with { Tags = Item.Tags.Select(name => new Tag(name)).ToList() };
        Item.Record = await _nest.UpdateMetadata.ExecuteAsync(record.Id, metadata, record.NeedsReview);
        Item.HasUnsavedEdits = false;
        await LoadTagSuggestionsAsync();
    }
}
