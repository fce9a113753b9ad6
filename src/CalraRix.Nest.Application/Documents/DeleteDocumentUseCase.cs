/*
 * Deletes one document after a write-access check. It first reads the record and its restorable
 * extracted text, then copies the stored file into the library's Trash folder under a cleaned,
 * unused name and deletes the stored copy. Next it clears the thumbnail and search entry, ignoring
 * their failures, and finally deletes the repository row. Reading the record and text first lets
 * the result still carry them once the row is gone.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalraRix.Nest.Application.Library;
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// TrashedFilePath is the exact copy made in Trash, which may carry a " (n)" suffix;
/// TrashFolderPath is the Trash root.
/// </summary>
public sealed record DeleteDocumentResult(
    DocumentRecord Document,
    RestorableExtractedText ExtractedText,
    string TrashedFilePath,
    string TrashFolderPath);

/// <summary>
/// Deletes a document and everything hanging off it.
/// Strategy: the original file is <b>moved to Trash</b>, not unlinked.
/// The thumbnail and search entry are removed, then the row is deleted from the repository.
/// The result carries the record and its extracted text so the deletion can be undone.
/// </summary>
public sealed class DeleteDocumentUseCase
{
    private readonly INestLibrary _library;
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly IThumbnailStore _thumbnailStore;
    private readonly ISearchIndex _searchIndex;
    private readonly IAppAccessPolicy _accessPolicy;

    /// <summary>
    /// A null dependency throws here, so nothing fails halfway through a deletion later.
    /// </summary>
    public DeleteDocumentUseCase(
        INestLibrary library,
        IDocumentRepository repository,
        IDocumentStorage storage,
        IThumbnailStore thumbnailStore,
        ISearchIndex searchIndex,
        IAppAccessPolicy accessPolicy)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _thumbnailStore = thumbnailStore ?? throw new ArgumentNullException(nameof(thumbnailStore));
        _searchIndex = searchIndex ?? throw new ArgumentNullException(nameof(searchIndex));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    public async Task<DeleteDocumentResult> ExecuteAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        // Checked before any read, so a denied write leaves everything untouched.
        _accessPolicy.RequireWrite(nameof(DeleteDocumentUseCase));
        // A missing id throws before the file, thumbnail, index entry or row is touched.
        var document = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException($"Document {id} not found.");
        var extractedText = await _repository.GetRestorableExtractedTextAsync(id, cancellationToken).ConfigureAwait(false);

        // If copying into Trash throws, the thumbnail, index entry and row all stay in place.
        var trashedPath = await MoveToTrashAsync(document, cancellationToken).ConfigureAwait(false);

        // Failures here and in the search removal are swallowed, including cancellation, so they
        // never stop the row deletion below.
        try { await _thumbnailStore.DeleteAsync(document.Id, cancellationToken).ConfigureAwait(false); }
        catch { /* tolerate */ }
        try { await _searchIndex.RemoveAsync(document.Id, cancellationToken).ConfigureAwait(false); }
        catch { /* tolerate */ }

        // Runs last, after the file has left the library and the side entries are cleared.
        await _repository.DeleteAsync(document.Id, cancellationToken).ConfigureAwait(false);

        return new DeleteDocumentResult(document, extractedText, trashedPath, _library.TrashPath);
    }

    private async Task<string> MoveToTrashAsync(DocumentRecord document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_library.TrashPath);

        var originalFileName = SanitizeFileName(document.OriginalFileName);
        // CreateNew on the destination stream means a file that appears after this existence check
        // makes the open throw rather than be overwritten.
        var target = ResolveUniquePath(_library.TrashPath, originalFileName);

        var source = _storage.ResolveAbsolutePath(document.StoredRelativePath);
        await using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
        }

        // Remove from the active library only after the Trash copy is complete.
        await _storage.DeleteAsync(document.StoredRelativePath, cancellationToken).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// Each character the platform forbids in file names becomes an underscore, then the name is
    /// trimmed; a blank result becomes "document.pdf" and a name without a dot gets ".pdf", e.g.
    /// "a/b" becomes "a_b.pdf".
    /// </summary>
    private static string SanitizeFileName(string preferred)
    {
        if (string.IsNullOrWhiteSpace(preferred)) return "document.pdf";
        var invalid = Path.GetInvalidFileNameChars();
        var buf = new System.Text.StringBuilder(preferred.Length);
        foreach (var c in preferred) buf.Append(Array.IndexOf<char>(invalid, c) >= 0 ? '_' : c);
        var trimmed = buf.ToString().Trim();
        if (trimmed.Length == 0) return "document.pdf";
        if (!trimmed.Contains('.', StringComparison.Ordinal)) trimmed += ".pdf";
        return trimmed;
    }

    /// <summary>
    /// If the name is taken, it tries "stem (2).ext", "stem (3).ext" and so on, e.g. "scan.pdf"
    /// becomes "scan (2).pdf".
    /// </summary>
    private static string ResolveUniquePath(string folder, string fileName)
    {
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate)) return candidate;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var attempt = 2; attempt < int.MaxValue; attempt++)
        {
            var alt = Path.Combine(folder, $"{stem} ({attempt}){ext}");
            if (!File.Exists(alt)) return alt;
        }
        throw new IOException("Could not allocate a unique filename in " + folder + ".");
    }
}
