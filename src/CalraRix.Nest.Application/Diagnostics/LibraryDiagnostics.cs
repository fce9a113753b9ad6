/*
 * Types for checking and repairing the document library. LibraryHealthReport gathers counts and
 * lists of problems. RepairLibraryUseCase runs a fresh health check and fixes only missing
 * thumbnails and missing search rows. RelinkDocumentFileUseCase copies a document's file back into
 * storage from a given source, but only once its SHA-256 hash matches the stored one. Missing and
 * orphaned files are reported but not altered by the repair.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Diagnostics;

public sealed record MissingFileDocument(DocumentId Id, string Title, string OriginalFileName, string ExpectedRelativePath);

/// <summary>
/// Health snapshot; each list property falls back to an empty array when given null, so counting
/// never meets a null list.
/// </summary>
public sealed record LibraryHealthReport(
    int DocumentCount,
    IReadOnlyList<MissingFileDocument> MissingFiles,
    IReadOnlyList<string> OrphanedFiles,
    IReadOnlyList<DocumentId> MissingThumbnails,
    int MissingFtsRows)
{
    public int DocumentCount { get; init; } = DocumentCount;
    public int MissingFtsRows { get; init; } = MissingFtsRows;
    public IReadOnlyList<MissingFileDocument> MissingFiles { get; init; } = MissingFiles ?? Array.Empty<MissingFileDocument>();
    public IReadOnlyList<string> OrphanedFiles { get; init; } = OrphanedFiles ?? Array.Empty<string>();
    public IReadOnlyList<DocumentId> MissingThumbnails { get; init; } = MissingThumbnails ?? Array.Empty<DocumentId>();

    /// <summary>
    /// Sums the list lengths and the FTS row count: 2 missing files, 1 orphan, 0 thumbnails and 3
    /// missing FTS rows give 6, so IsHealthy is false.
    /// </summary>
    public int IssueCount => MissingFiles.Count + OrphanedFiles.Count + MissingThumbnails.Count + MissingFtsRows;
    public bool IsHealthy => IssueCount == 0;
}

public sealed record LibraryRepairResult(int ThumbnailsRegenerated, int SearchRowsReindexed)
{
    /// <summary>
    /// Sum of both repair counts; zero means nothing was regenerated or reindexed.
    /// </summary>
    public int TotalActions => ThumbnailsRegenerated + SearchRowsReindexed;
}

public enum RelinkOutcome
{
    Relinked,
    AlreadyPresent,
    ContentMismatch,
    DocumentNotFound
}

/// <summary>
/// Restores a document's file at its expected vault location from a user-supplied source
/// (recovery-backup folder, removable drive, …). The content hash is verified before anything
/// touches the vault; the copy is not rolled back.
/// </summary>
public sealed class RelinkDocumentFileUseCase
{
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;

    public RelinkDocumentFileUseCase(IDocumentRepository repository, IDocumentStorage storage)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public async Task<RelinkOutcome> ExecuteAsync(
        DocumentId id, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        // A blank or absent source is reported as ContentMismatch, since the enum has no separate
        // outcome for it.
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            return RelinkOutcome.ContentMismatch;
        }

        var document = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (document is null)
        {
            return RelinkOutcome.DocumentNotFound;
        }

        // The target comes from the document's stored relative path; an existing file there ends
        // the call before any hashing.
        var target = _storage.ResolveAbsolutePath(document.StoredRelativePath);
        if (File.Exists(target))
        {
            return RelinkOutcome.AlreadyPresent;
        }

        var sha256Hex = await ComputeSha256Async(sourceFilePath, cancellationToken).ConfigureAwait(false);
        // ComputeSha256Async yields lowercase hex; the ordinal case-insensitive compare also
        // accepts a stored hash written in upper case.
        if (!string.Equals(sha256Hex, document.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            return RelinkOutcome.ContentMismatch;
        }

        // Makes sure the target's folder exists before the file is opened for writing.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        await using (var src = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            try
            {
                await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A partial copy is removed, or later relinks would report it as already present.
                await dst.DisposeAsync().ConfigureAwait(false);
                // The destination stream is disposed first so its handle is released before the
                // file is deleted; the exception is then rethrown.
                File.Delete(target);
                throw;
            }
        }

        return RelinkOutcome.Relinked;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex of the 32-byte digest, 64 characters, in the form compared above.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// Applies the safe, non-destructive repairs: regenerating missing thumbnails and
/// rebuilding missing search rows. Missing files are never touched.
/// </summary>
public sealed class RepairLibraryUseCase
{
    private readonly CheckLibraryHealthUseCase _healthCheck;
    private readonly IDocumentRepository _repository;
    private readonly EnsureThumbnailsUseCase _ensureThumbnails;
    private readonly Search.EnsureSearchIndexUseCase _ensureSearchIndex;

    public RepairLibraryUseCase(
        CheckLibraryHealthUseCase healthCheck,
        IDocumentRepository repository,
        EnsureThumbnailsUseCase ensureThumbnails,
        Search.EnsureSearchIndexUseCase ensureSearchIndex)
    {
        _healthCheck = healthCheck ?? throw new ArgumentNullException(nameof(healthCheck));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _ensureThumbnails = ensureThumbnails ?? throw new ArgumentNullException(nameof(ensureThumbnails));
        _ensureSearchIndex = ensureSearchIndex ?? throw new ArgumentNullException(nameof(ensureSearchIndex));
    }

    public async Task<LibraryRepairResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Works from a fresh report on each run, so repairs follow the library's current state.
        var report = await _healthCheck.ExecuteAsync(cancellationToken).ConfigureAwait(false);

        var thumbnailsRegenerated = 0;
        foreach (var id in report.MissingThumbnails)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
            // A document that is gone since the check is skipped and not counted.
            if (document is null)
            {
                continue;
            }
            // Only a true result from EnsureForAsync counts as a regenerated thumbnail.
            if (await _ensureThumbnails.EnsureForAsync(document, false, cancellationToken).ConfigureAwait(false))
            {
                thumbnailsRegenerated++;
            }
        }

        var searchRowsReindexed = 0;
        // The search index pass runs only when the report found missing rows; its returned count
        // becomes SearchRowsReindexed.
        if (report.MissingFtsRows > 0)
        {
            searchRowsReindexed = await _ensureSearchIndex.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        }

        return new LibraryRepairResult(thumbnailsRegenerated, searchRowsReindexed);
    }
}
