using System.Globalization;
using System.Text;
using CalraRix.Nest.Application.Library;
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Domain.Documents;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Restores documents from an importable export (.nestzip) archive. Idempotent: an archive
/// can be imported repeatedly, and only new content is added — existing documents (matched by
/// SHA-256) are left untouched and their copies from the archive are moved into
/// /Library/Duplicates for review.
/// Extraction is streamed entry-by-entry into a throwaway temp folder; malformed entries are
/// moved to /Library/Failed rather than aborting the whole import.
/// </summary>
public sealed class ImportFromArchiveUseCase
{
    // Minimum free space the Nest disk must have before an import commits another document,
    // so a nearly-full disk fails cleanly up front rather than part-way through a run with a
    // confusing, unrelated exception.
    private const long MinFreeDiskBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Property names match regardless of case, on top of the snake_case names the JsonPropertyName
    /// attributes map.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly INestLibrary _library;
    private readonly IDocumentRepository _repository;
    private readonly IDocumentStorage _storage;
    private readonly IThumbnailStore _thumbnailStore;
    private readonly IImportArchiveFactory _archiveFactory;
    private readonly ImportDocumentUseCase _importUseCase;
    private readonly UpdateDocumentMetadataUseCase _updateMetadataUseCase;
    private readonly IAppAccessPolicy _accessPolicy;

    public ImportFromArchiveUseCase(
        INestLibrary library,
        IDocumentRepository repository,
        IDocumentStorage storage,
        IThumbnailStore thumbnailStore,
        IImportArchiveFactory archiveFactory,
        ImportDocumentUseCase importUseCase,
        UpdateDocumentMetadataUseCase updateMetadataUseCase,
        IAppAccessPolicy accessPolicy)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _thumbnailStore = thumbnailStore ?? throw new ArgumentNullException(nameof(thumbnailStore));
        _archiveFactory = archiveFactory ?? throw new ArgumentNullException(nameof(archiveFactory));
        _importUseCase = importUseCase ?? throw new ArgumentNullException(nameof(importUseCase));
        _updateMetadataUseCase = updateMetadataUseCase ?? throw new ArgumentNullException(nameof(updateMetadataUseCase));
        _accessPolicy = accessPolicy ?? throw new ArgumentNullException(nameof(accessPolicy));
    }

    /// <summary>
    /// Only archive-level problems (a corrupt zip, a bad manifest, too many documents), low disk
    /// space and cancellation escape as exceptions. Per-entry problems are only counted in the
    /// result.
    /// </summary>
    public async Task<ImportArchiveResult> ExecuteAsync(string archiveFilePath, CancellationToken cancellationToken = default)
    {
        // Write access is checked before the archive file is even opened.
        _accessPolicy.RequireWrite(nameof(ImportFromArchiveUseCase));

        // A malformed zip that throws while opening becomes a typed
        // NotANestArchiveException (CorruptArchive) instead of a raw, unhandled crash.
        IImportArchive archive;
        try
        {
            archive = await _archiveFactory.OpenAsync(archiveFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            throw new NotANestArchiveException(NotANestArchiveReason.CorruptArchive, "This file is corrupt or isn't a valid ZIP archive, so it can't be imported.");
        }

        // The archive is disposed whether the import returns, throws or is cancelled.
        await using (archive)
        {
            return await ImportFromOpenArchiveAsync(archive, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<ImportArchiveResult> ImportFromOpenArchiveAsync(
        IImportArchive archive,
        CancellationToken cancellationToken)
    {
        string? manifestJson;
        try
        {
            manifestJson = await archive.ReadTextAsync("manifest.json", cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            throw new NotANestArchiveException(NotANestArchiveReason.CorruptArchive, "This archive is corrupt and couldn't be read as a Nest export.");
        }
        // A null read means the archive has no manifest.json entry. A corrupt entry is reported
        // separately above as CorruptArchive.
        if (manifestJson is null)
            throw new NotANestArchiveException(NotANestArchiveReason.NoManifest, "This file isn't a Nest export — it has no manifest.json.");

        ManifestEnvelope? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ManifestEnvelope>(manifestJson, JsonOptions);
        }
        catch (JsonException)
        {
            throw new NotANestArchiveException(NotANestArchiveReason.UnreadableManifest, "This file isn't a valid Nest export — its manifest.json couldn't be read.");
        }
        // A manifest whose JSON is the literal null deserializes to null rather than throwing.
        if (manifest is null)
            throw new NotANestArchiveException(NotANestArchiveReason.EmptyManifest, "This file isn't a valid Nest export — its manifest.json is empty.");

        // The schema is checked before any entry is extracted or written.
        ArchiveIntegrity.EnsureRecognisedSchema(manifest.Schema);

        // A missing or empty document list is a successful no-op that reports no review folders.
        if (manifest.Documents is null || manifest.Documents.Length == 0)
            return new ImportArchiveResult(0, 0, 0, null, null);

        // The cap is checked before the loop, so an oversized manifest imports nothing at all.
        if (manifest.Documents.Length > ArchiveIntegrity.MaxDocumentCount)
            throw new NotANestArchiveException(NotANestArchiveReason.TooManyDocuments, $"This archive declares {manifest.Documents.Length} documents, more than this version of Nest will import at once.");

        int imported = 0, duplicates = 0, failed = 0;
        // Tracked separately from failed because an unsafe path, or an entry missing from the
        // archive, counts as failed without putting anything in /Library/Failed.
        bool failedFolderUsed = false;

        foreach (ManifestDocument entry in manifest.Documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This sits outside the per-entry try, so low space aborts the whole run. Documents
            // already imported earlier in the run stay in the library.
            EnsureImportDiskHeadroom();

            // A rejected path is counted before anything is extracted, so no temp folder is
            // created for it.
            if (!ArchiveIntegrity.IsSafeArchivePath(entry.ArchivePath))
            {
                failed++;
                continue;
            }

            // tempDir is only set after extraction succeeds. The finally block then removes the
            // whole folder on every path, including after a copy into Duplicates or Failed.
            string? tempDir = null;
            string? tempPath = null;
            try
            {
                // ── Stream the entry from the archive into a throwaway temp file. ──
                // (The document's transferred bytes, preserved byte-identically from export.)
                tempPath = await ExtractToTempAsync(archive, entry, cancellationToken).ConfigureAwait(false);
                // A null result means the archive has no such entry. No temp folder was created,
                // and the finally block still runs on continue.
                if (tempPath is null)
                {
                    failed++;
                    continue;
                }
                tempDir = Path.GetDirectoryName(tempPath);

                // ── Content-hash the extracted file and check it against the manifest. ──
                // A corrupted archive entry (or a mis-declared hash) is never trusted: it's
                // moved to /Library/Failed for review instead of being imported as if it
                // were the real document.
                string computedHash = await ArchiveIntegrity.ComputeSha256Async(tempPath, cancellationToken).ConfigureAwait(false);
                if (!ArchiveIntegrity.HashMatches(computedHash, entry.ContentHashSha256))
                {
                    // If this move throws, failed has not been incremented yet. The outer catch
                    // then counts the entry, so each entry is counted exactly once.
                    await MoveToFolderAsync(tempPath, _library.FailedPath, entry.OriginalFileName).ConfigureAwait(false);
                    failedFolderUsed = true;
                    failed++;
                    continue;
                }

                // ── Dedup on the verified hash. ──
                if (await _repository.ExistsByContentHashAsync(computedHash, cancellationToken).ConfigureAwait(false))
                {
                    // Duplicates are counted apart from failures. Their copy is kept for review,
                    // not discarded.
                    await MoveToFolderAsync(tempPath, _library.DuplicatesPath, entry.OriginalFileName).ConfigureAwait(false);
                    duplicates++;
                    continue;
                }

                // ── New content: commit, persist metadata, index. ──
                // (Any failure in the actual import itself still maps to /Library/Failed,
                // not to a crash.)
                ImportDocumentResult? result = null;
                try
                {
                    // The import derives the stored file name from tempPath, which is why the temp
                    // file carries the sanitized display name.
                    result = await _importUseCase
                        .ExecuteAsync(tempPath, cancellationToken)
                        .ConfigureAwait(false);

                    DocumentMetadata metadata = BuildMetadata(entry);
                    await _updateMetadataUseCase
                        .ExecuteAsync(result.Document.Id, metadata, entry.NeedsReview, cancellationToken)
                        .ConfigureAwait(false);

                    imported++;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the bare catch below never turns cancellation into a failed
                    // entry.
                    throw;
                }
                catch
                {
                    // A document whose metadata could not be applied is taken out again, so the
                    // copy in Failed is not seen as a duplicate when it is imported later.
                    if (result is not null)
                    {
                        await _repository.DeleteAsync(result.Document.Id, CancellationToken.None).ConfigureAwait(false);
                        await _storage.DeleteAsync(result.Document.StoredRelativePath, CancellationToken.None).ConfigureAwait(false);
                        await _thumbnailStore.DeleteAsync(result.Document.Id, CancellationToken.None).ConfigureAwait(false);
                    }

                    // If this move throws, the outer catch retries it once and does the counting.
                    await MoveToFolderAsync(tempPath, _library.FailedPath, entry.OriginalFileName).ConfigureAwait(false);
                    failedFolderUsed = true;
                    failed++;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation must bypass the bare catch, or it would be counted as a failed
                // entry.
                throw;
            }
            catch
            {
                // Isolate a bad entry: route it to /Library/Failed, keep importing the rest.
                if (tempPath is not null)
                {
                    try
                    {
                        await MoveToFolderAsync(tempPath, _library.FailedPath, entry.OriginalFileName).ConfigureAwait(false);
                        failedFolderUsed = true;
                    }
                    catch { }
                }
                failed++;
            }
            finally
            {
                if (tempDir is not null && Directory.Exists(tempDir))
                {
                    try { Directory.Delete(tempDir, recursive: true); }
                    catch { /* best-effort temp cleanup */ }
                }
            }
        }

        // A folder path is returned only when something was actually placed there in this run.
        return new ImportArchiveResult(
            imported,
            duplicates,
            failed,
            duplicates > 0 ? _library.DuplicatesPath : null,
            failedFolderUsed ? _library.FailedPath : null);
    }

    /// <summary>
    /// Returns null without creating a folder when the entry is absent. On a copy failure it
    /// deletes the folder it created and rethrows, because the caller does not yet know that
    /// folder.
    /// </summary>
    private static async Task<string?> ExtractToTempAsync(
        IImportArchive archive,
        ManifestDocument entry,
        CancellationToken cancellationToken)
    {
        await using Stream? entryStream = await archive
            .OpenEntryAsync(entry.ArchivePath, cancellationToken)
            .ConfigureAwait(false);
        if (entryStream is null)
            return null;

        // Name the temp file after the document's own display name (sanitized), so the
        // caller's importUseCase.ExecuteAsync(sourcePath) derives a FileName from it.
        string preferred = SanitizeFileName(
            !string.IsNullOrWhiteSpace(entry.OriginalFileName)
                ? entry.OriginalFileName
                : Path.GetFileName(entry.ArchivePath));

        // A fresh folder per entry lets the file keep its display name without clashing with other
        // entries or with earlier runs.
        string tempDir = Path.Combine(Path.GetTempPath(), "nest-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            string tempPath = Path.Combine(tempDir, preferred);
            // CreateNew cannot meet an existing file here, because the folder was just created.
            await using var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Cap the extracted size (2 GiB) by counting the bytes actually read, rather
            // than trusting an unverified pre-extraction size.
            await ArchiveIntegrity.CopyWithLimitAsync(entryStream, dst, ArchiveIntegrity.MaxEntryBytes, cancellationToken).ConfigureAwait(false);
            return tempPath;
        }
        catch
        {
            // This is the only cleanup for this folder, since the caller's tempDir is still null
            // at this point.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Moves a temp file into a destination folder, creating it if needed and resolving
    /// filename collisions. Used for both duplicate and failed-import destinations.
    /// </summary>
    private static async Task MoveToFolderAsync(string sourcePath, string destinationFolder, string? preferredFileName)
    {
        Directory.CreateDirectory(destinationFolder);

        string safeName = SanitizeFileName(preferredFileName);
        // Names that collide get a numbered suffix instead of overwriting a file already under
        // review.
        string destPath = ResolveUniquePath(destinationFolder, safeName);

        // Copy then delete rather than File.Move: a throwaway temp folder and the Library
        // may live on different volumes, where a direct move is not guaranteed to succeed.
        await using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var dst = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await src.CopyToAsync(dst).ConfigureAwait(false);
        }

        // A leftover source file is harmless, because the caller deletes the whole temp folder
        // afterwards.
        try { File.Delete(sourcePath); } catch { }
    }

    /// <summary>
    /// Invalid characters become '_'. A blank name, or one made only of dots and spaces, becomes
    /// document.pdf, and a name with no dot gets .pdf. For example, "a/b" becomes "a_b.pdf".
    /// </summary>
    private static string SanitizeFileName(string? preferred)
    {
        if (string.IsNullOrWhiteSpace(preferred))
            return "document.pdf";

        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(preferred.Length);
        foreach (char ch in preferred)
        {
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }

        string cleaned = sb.ToString().Trim();
        // Guard against a string that is invalid or empty/dots-and-spaces-only after sanitizing.
        if (cleaned.Length == 0 || cleaned.Trim('.', ' ').Length == 0)
            return "document.pdf";
        // Any dot counts as an extension, so "v1.2 notes" is kept without .pdf.
        if (!cleaned.Contains('.', StringComparison.Ordinal))
            cleaned += ".pdf";

        return cleaned;
    }

    /// <summary>
    /// If "scan.pdf" is taken, this tries "scan (2).pdf", then "scan (3).pdf", and so on. The
    /// caller's CreateNew throws rather than overwrites if a file appears between the check and the
    /// create.
    /// </summary>
    private static string ResolveUniquePath(string folder, string fileName)
    {
        string candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate))
            return candidate;

        string stem = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);
        for (int i = 2; i < int.MaxValue; i++)
        {
            string next = Path.Combine(folder, $"{stem} ({i}){ext}");
            if (!File.Exists(next))
                return next;
        }
        throw new IOException("Could not allocate a unique filename in " + folder + ".");
    }

    /// <summary>
    /// An unparseable date becomes null and an unknown category becomes Unclassified, rather than
    /// failing the entry. Blank tags are dropped.
    /// </summary>
    private static DocumentMetadata BuildMetadata(ManifestDocument entry)
    {
        DateOnly? documentDate = null;
        if (!string.IsNullOrWhiteSpace(entry.DocumentDate)
            && DateOnly.TryParseExact(entry.DocumentDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed))
        {
            documentDate = parsed;
        }

        DocumentCategory category = DocumentCategory.Unclassified;
        if (!string.IsNullOrWhiteSpace(entry.Category)
            && Enum.TryParse(entry.Category, ignoreCase: true, out DocumentCategory parsedCategory))
        {
            category = parsedCategory;
        }

        IReadOnlyList<Tag> tags = entry.Tags is null || entry.Tags.Length == 0
            ? Array.Empty<Tag>()
            : entry.Tags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => new Tag(t)).ToList();

        // The title falls back to the original file name without its extension, for example
        // "scan.pdf" gives "scan". If there is no name, it is "document".
        return new DocumentMetadata(
            Title: string.IsNullOrWhiteSpace(entry.Title)
                ? Path.GetFileNameWithoutExtension(entry.OriginalFileName ?? "document")
                : entry.Title!,
            DocumentDate: documentDate,
            Source: NullIfBlank(entry.Source),
            Notes: NullIfBlank(entry.Notes),
            Category: category,
            Tags: tags);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Checks the volumes holding the temp folder and /Library/Failed, each against 512 MiB.
    /// </summary>
    private void EnsureImportDiskHeadroom()
    {
        if (GetAvailableFreeSpace(Path.GetTempPath()) < MinFreeDiskBytes
            || GetAvailableFreeSpace(_library.FailedPath) < MinFreeDiskBytes)
        {
            throw new IOException("Import stopped because the disk is running low on free space.");
        }
    }

    /// <summary>
    /// Returns long.MaxValue when the root can't be found or the query fails, so a drive that can't
    /// be measured never blocks an import.
    /// </summary>
    private static long GetAvailableFreeSpace(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return long.MaxValue;
        }
    }

    // ── Manifest schema ──

    private sealed class ManifestEnvelope
    {
        [JsonPropertyName("schema")]
        public string? Schema { get; set; }

        [JsonPropertyName("document_count")]
        public int DocumentCount { get; set; }

        [JsonPropertyName("documents")]
        public ManifestDocument[]? Documents { get; set; }
    }

    /// <summary>Per-document manifest fields read for import.</summary>
    private sealed class ManifestDocument
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("original_file_name")]
        public string? OriginalFileName { get; set; }

        [JsonPropertyName("content_hash_sha256")]
        public string? ContentHashSha256 { get; set; }

        /// <summary>
        /// Defaults to empty, so an entry that omits archive_path reaches the path check as ""
        /// rather than null.
        /// </summary>
        [JsonPropertyName("archive_path")]
        public string ArchivePath { get; set; } = string.Empty;

        [JsonPropertyName("document_date")]
        public string? DocumentDate { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }

        [JsonPropertyName("document_category")]
        public string? Category { get; set; }

        [JsonPropertyName("tags")]
        public string[]? Tags { get; set; }

        /// <summary>
        /// Defaults to false when the manifest omits the field.
        /// </summary>
        [JsonPropertyName("needs_review")]
        public bool NeedsReview { get; set; }
    }
}
