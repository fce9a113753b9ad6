/*
 * Wraps one listed document for display. Kind, title, path and review flag are read from Record.
 * The description and thumbnail path are fixed when the row is built.
 */
using System.Collections.ObjectModel;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Desktop.ViewModels;

/// <summary>
/// One row of the document list, with the tags being edited for the document.
/// </summary>
public sealed class DocumentListItemViewModel : ViewModelBase
{
    private bool _hasUnsavedEdits;

    public DocumentListItemViewModel(DocumentWithPreview document, IThumbnailStore thumbnails)
    {
        Record = document.Document;
        // Line breaks in the preview become spaces, so the description shows on one line.
        Description = document.Preview.ReplaceLineEndings(" ");
        // The path is taken only if a thumbnail exists when the row is built. It is not looked up
        // again later.
        ThumbnailPath = thumbnails.Exists(Record.Id) ? thumbnails.GetAbsolutePath(Record.Id) : null;
        // A separate observable copy of the tag names: DocumentDetailViewModel adds to it, and
        // SaveAsync writes it back into Record.
        Tags = new ObservableCollection<string>(Record.Metadata.Tags.Select(tag => tag.Name));
    }

    /// <summary>The document as last read or saved.</summary>
    public DocumentRecord Record { get; set; }

    public string? ThumbnailPath { get; }

    /// <summary>
    /// The member name upper-cased, e.g. Docx gives "DOCX".
    /// </summary>
    public string Kind => Record.FileKind.ToString().ToUpperInvariant();

    public string Title => Record.Metadata.Title;

    public string Path => Record.StoredRelativePath;

    public string Description { get; }

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    public bool NeedsReview => Record.NeedsReview;

    public ObservableCollection<string> Tags { get; }

    /// <summary>
    /// Set by DocumentDetailViewModel when a tag is added and cleared after saving. Changes raise
    /// PropertyChanged.
    /// </summary>
    public bool HasUnsavedEdits
    {
        get => _hasUnsavedEdits;
        set => SetField(ref _hasUnsavedEdits, value);
    }
}
