/*
 * End-to-end tests of Nest's jobs through NestComposition, on a temporary library created for each
 * test instance and deleted in Dispose. Each test writes small text, Word or archive files, runs
 * the use cases for import, archive import, metadata, delete and restore, OCR results, reindexing,
 * search, health and repair, collections, licensing and schema migration, then checks the
 * repositories, search index, files on disk and thumbnails. The licensing test advances the
 * library's licensing clock and refreshes the licence state so that write use cases are refused.
 * The migrator test works on its own database file, without a composition.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;
using CalraRix.Nest.Application.Collections;
using CalraRix.Nest.Application.Diagnostics;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Composition;
using CalraRix.Nest.Infrastructure.Database;
using CalraRix.Nest.Infrastructure.Documents;

namespace CalraRix.Nest.Tests;

/// <summary>One test per Nest job, through <see cref="NestComposition"/> on a temp library.</summary>
public sealed class NestJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own temporary
    /// library.
    /// </summary>
    private readonly TempLibrary _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// An empty kinds array means no filter on file kind.
    /// </summary>
    private static FileKind[] NoKinds => Array.Empty<FileKind>();

    [Fact]
    public async Task Import_stores_hashes_extracts_indexes_categorises_and_thumbnails()
    {
        using var nest = await _temp.OpenAsync();
        var txtPath = _temp.Txt("ACME invoice.txt", "Garden services, total 420 EUR.");

        var txt = (await nest.Import.ExecuteAsync(txtPath)).Document;
        var docx = (await nest.Import.ExecuteAsync(_temp.Docx("Rental contract.docx", "Rental", "The tenant\tkeeps the garden tidy."))).Document;

        Assert.True(File.Exists(nest.Storage.ResolveAbsolutePath(txt.StoredRelativePath)));
        // The stored content hash is the lower-case hex SHA-256 of the source file's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(txtPath))).ToLowerInvariant(), txt.ContentHash);
        Assert.Equal((DocumentCategory.Invoice, DocumentCategory.Contract), (txt.Metadata.Category, docx.Metadata.Category));
        Assert.Equal(TextExtractionStatus.Complete, docx.TextExtractionStatus);
        // The tab inside the Word text survives extraction.
        Assert.Contains("tenant\tkeeps", await nest.Documents.GetExtractedTextAsync(docx.Id));
        // Matching ignores case: one file has "Garden" and the other "garden".
        Assert.Equal(2, (await nest.Search.ExecuteAsync("garden")).Count);
        Assert.True(nest.Thumbnails.Exists(txt.Id) && nest.Thumbnails.Exists(docx.Id));

        // Importing the same path again marks the result as a duplicate and lists the original
        // document's id.
        var again = await nest.Import.ExecuteAsync(txtPath);
        Assert.True(again.DuplicateOfExisting);
        Assert.Equal(txt.Id, Assert.Single(again.DuplicateOf));
        // An unknown extension and a blank path are both refused.
        await Assert.ThrowsAsync<UnsupportedFileTypeException>(() => nest.Import.ExecuteAsync(_temp.Txt("notes.xyz", "x")));
        await Assert.ThrowsAsync<ArgumentException>(() => nest.Import.ExecuteAsync("  "));
    }

    [Fact]
    public async Task Archive_import_adds_new_documents_with_metadata_and_routes_duplicates_and_bad_hashes()
    {
        using var nest = await _temp.OpenAsync();
        var existing = _temp.Txt("existing.txt", "already in the library");
        await nest.Import.ExecuteAsync(existing);
        var fresh = _temp.Txt("fresh.txt", "quarterly bank letter");

        // The archive has three entries: new bytes with full metadata, bytes already in the
        // library, and the new bytes again but with a manifest hash of all zeros, so the hash
        // check fails.
        var archivePath = Path.Combine(_temp.Dir, "export.nestzip");
        await using (var archive = await new ZipExportArchiveFactory().CreateAsync(archivePath))
        {
            await AddFileAsync(archive, "documents/1.txt", fresh);
            await AddFileAsync(archive, "documents/2.txt", existing);
            await AddFileAsync(archive, "documents/3.txt", fresh);
            // Manifest fields use snake_case names, and the category and date are given as
            // strings.
            await archive.AddTextAsync("manifest.json", JsonSerializer.Serialize(new
            {
                schema = ArchiveIntegrity.SupportedSchema,
                document_count = 3,
                documents = new object[]
                {
                    new { archive_path = "documents/1.txt", original_file_name = "fresh.txt", content_hash_sha256 = Sha256(fresh),
                          title = "Bank letter Q3", document_category = "Letter", tags = new[] { "bank" }, needs_review = true,
                          document_date = "2024-09-30" },
                    new { archive_path = "documents/2.txt", original_file_name = "existing.txt", content_hash_sha256 = Sha256(existing) },
                    new { archive_path = "documents/3.txt", original_file_name = "broken.txt", content_hash_sha256 = new string('0', 64) },
                },
            }));
            // The archive is committed and then disposed at the end of the block, so the file is
            // complete before the import opens it.
            await archive.CommitAsync();
        }

        var result = await nest.ImportFromArchive.ExecuteAsync(archivePath);

        Assert.Equal((1, 1, 1), (result.ImportedCount, result.DuplicateCount, result.FailedCount));
        // The duplicate and the failed entry are copied into their folders under the
        // original_file_name from the manifest.
        Assert.True(File.Exists(Path.Combine(nest.Library.DuplicatesPath, "existing.txt")));
        Assert.True(File.Exists(Path.Combine(nest.Library.FailedPath, "broken.txt")));
        // The imported document is found by the title from the manifest, not by its file name.
        var imported = (await nest.Documents.ListRecentAsync(10)).Single(d => d.Metadata.Title == "Bank letter Q3");
        Assert.Equal((DocumentCategory.Letter, new DateOnly(2024, 9, 30), true),
            (imported.Metadata.Category, imported.Metadata.DocumentDate, imported.NeedsReview));
        Assert.Equal("bank", Assert.Single(imported.Metadata.Tags).Name);
        // Only the imported entry is searchable, and the failed copy of the same text adds no
        // second hit.
        Assert.Single(await nest.Search.ExecuteAsync("quarterly"));
    }

    /// <summary>
    /// Each case is refused with its own reason. "many" and "corrupt" are placeholders that the
    /// test body replaces with real content.
    /// </summary>
    [Theory]
    [InlineData(null, NotANestArchiveReason.NoManifest)]
    [InlineData("{ not json", NotANestArchiveReason.UnreadableManifest)]
    [InlineData("null", NotANestArchiveReason.EmptyManifest)]
    [InlineData("{\"schema\":\"other-app/v1\"}", NotANestArchiveReason.UnrecognisedSchema)]
    [InlineData("{\"schema\":\"" + ArchiveIntegrity.SchemaPrefix + "v2\"}", NotANestArchiveReason.UnsupportedSchemaVersion)]
    [InlineData("many", NotANestArchiveReason.TooManyDocuments)]
    [InlineData("corrupt", NotANestArchiveReason.CorruptArchive)]
    public async Task Archive_import_refuses_what_is_not_a_nest_archive(string? manifest, NotANestArchiveReason reason)
    {
        using var nest = await _temp.OpenAsync();
        var path = Path.Combine(_temp.Dir, "bad.nestzip");
        if (manifest == "corrupt")
        {
            await File.WriteAllTextAsync(path, "this is no zip file at all");
        }
        else
        {
            await using var archive = await new ZipExportArchiveFactory().CreateAsync(path);
            if (manifest == "many")
            {
                // 100,001 empty document objects exceed the allowed document count.
                manifest = "{\"schema\":\"" + ArchiveIntegrity.SupportedSchema + "\",\"documents\":[" + string.Join(',', Enumerable.Repeat("{}", 100_001)) + "]}";
            }

            // With no manifest the archive still gets an entry, so it is a valid zip that merely
            // lacks manifest.json.
            await archive.AddTextAsync(manifest is null ? "readme.txt" : "manifest.json", manifest ?? "hello");
            await archive.CommitAsync();
        }

        var ex = await Assert.ThrowsAsync<NotANestArchiveException>(() => nest.ImportFromArchive.ExecuteAsync(path));
        Assert.Equal(reason, ex.Reason);
    }

    [Fact]
    public async Task Metadata_pins_filters_sorts_counts_and_tags()
    {
        using var nest = await _temp.OpenAsync();
        var invoice = (await nest.Import.ExecuteAsync(_temp.Txt("invoice.txt", "power bill"))).Document;
        var contract = (await nest.Import.ExecuteAsync(_temp.Docx("contract.docx", "lease terms"))).Document;
        // The copy has the same bytes as the invoice, so the two form a duplicate pair.
        var copy = (await nest.Import.ExecuteAsync(_temp.Txt("copy/invoice.txt", "power bill"))).Document;

        await nest.UpdateMetadata.ExecuteAsync(contract.Id,
            contract.Metadata with { Title = "Lease", Category = DocumentCategory.Statement, Tags = [new Tag("tax"), new Tag("Bank")] },
            needsReview: true);
        await nest.SetPinned.ExecuteAsync(invoice.Id, true);

        // Defaults: no review or kind filter, newest import first. Only ids are returned, so order
        // can be compared directly.
        async Task<DocumentId[]> ListAsync(bool review = false, FileKind[]? kinds = null, DocumentCategory? category = null,
            bool duplicates = false, DocumentSortField sort = DocumentSortField.DateImported, bool descending = true) =>
            (await nest.Documents.ListRecentWithPreviewsAsync(50, 20, review, kinds, category, sort, descending, duplicatesOnly: duplicates))
            .Select(d => d.Document.Id).ToArray();

        // The pinned invoice comes first although the copy was imported after it.
        Assert.Equal(invoice.Id, (await ListAsync())[0]);
        Assert.Equal([contract.Id], await ListAsync(review: true));
        Assert.Equal([contract.Id], await ListAsync(kinds: [FileKind.Docx]));
        Assert.Equal([contract.Id], await ListAsync(category: DocumentCategory.Statement));
        // The duplicates filter returns both members of the pair.
        Assert.Equal(2, (await ListAsync(duplicates: true)).Length);
        // "Lease" sorts after the two "invoice" titles, which shows title sorting ignores case.
        Assert.Equal([invoice.Id, copy.Id, contract.Id], await ListAsync(sort: DocumentSortField.Title, descending: false));
        Assert.Equal(2, await nest.Documents.CountAsync(false, [FileKind.Txt], null));
        Assert.Equal(2, await nest.Documents.CountDuplicateDocumentsAsync());

        // A preview length of 5 cuts the extracted "lease terms" to "lease", while the title comes
        // from the updated metadata.
        var preview = (await nest.Documents.ListRecentWithPreviewsAsync(50, 5)).Single(d => d.Document.Id == contract.Id);
        Assert.Equal(("Lease", "lease"), (preview.Document.Metadata.Title, preview.Preview));
        Assert.Equal(new Dictionary<FileKind, int> { [FileKind.Txt] = 2, [FileKind.Docx] = 1 }, await nest.Documents.GetCountsByKindAsync());
        Assert.Equal(["Bank", "tax"], await nest.Documents.GetAllTagNamesAsync());
        // "Lease tax" matches through the title and a tag, so metadata is searchable as well as
        // body text.
        Assert.Single(await nest.Search.ExecuteAsync("Lease tax"));
        Assert.Single(await nest.Search.ExecuteAsync("terms"));

        await nest.SetPinned.ExecuteAsync(invoice.Id, false);
        // Once the invoice is unpinned, the newest import, the copy, leads again.
        Assert.Equal(copy.Id, (await ListAsync())[0]);
    }

    [Fact]
    public async Task Delete_moves_the_file_to_trash_and_restore_brings_everything_back()
    {
        using var nest = await _temp.OpenAsync();
        var doc = (await nest.Import.ExecuteAsync(_temp.Docx("deed.docx", "Property deed for the orchard"))).Document;

        // Deleting returns a record that points at the file now under the library's trash folder,
        // and it clears the row, text, thumbnail and index entry.
        var deleted = await nest.Delete.ExecuteAsync(doc.Id);

        Assert.True(File.Exists(deleted.TrashedFilePath));
        Assert.StartsWith(nest.Library.TrashPath, deleted.TrashedFilePath);
        Assert.False(File.Exists(nest.Storage.ResolveAbsolutePath(doc.StoredRelativePath)));
        Assert.Null(await nest.Documents.GetAsync(doc.Id));
        Assert.False(nest.Thumbnails.Exists(doc.Id));
        Assert.Equal(0, await nest.SearchIndex.CountAsync());
        await Assert.ThrowsAsync<DocumentNotFoundException>(() => nest.Documents.GetExtractedTextAsync(doc.Id));

        // Restoring from that record brings back the same id, text, index entry and thumbnail, and
        // moves the file out of the trash.
        var restored = await nest.Restore.ExecuteAsync(deleted);

        Assert.Equal(doc.ContentHash, (await nest.Documents.GetAsync(doc.Id))?.ContentHash);
        Assert.Equal("Property deed for the orchard", await nest.Documents.GetExtractedTextAsync(restored.Id));
        Assert.Single(await nest.Search.ExecuteAsync("orchard"));
        Assert.True(nest.Thumbnails.Exists(doc.Id));
        Assert.False(File.Exists(deleted.TrashedFilePath));
    }

    [Theory]
    [InlineData(OcrStatus.Succeeded, "ocr words")]
    [InlineData(OcrStatus.Failed, "")]
    public async Task Previews_and_restored_text_prefer_ocr_text_only_when_ocr_succeeded(OcrStatus status, string expected)
    {
        using var nest = await _temp.OpenAsync();
        // A .png name whose bytes are really text still imports, which gives a document whose OCR
        // result can be set directly.
        var scan = (await nest.Import.ExecuteAsync(_temp.Txt("scan.png", "pixels"))).Document;
        await nest.Documents.UpdateOcrResultAsync(scan.Id, status, "ocr words", "Test", false, DateTimeOffset.UtcNow);

        // The preview uses OCR text only when OCR succeeded; after a failed run the preview is
        // empty.
        Assert.Equal(expected, Assert.Single(await nest.Documents.ListRecentWithPreviewsAsync(10, 50)).Preview);
        var restored = await nest.Restore.ExecuteAsync(await nest.Delete.ExecuteAsync(scan.Id));
        // OCR status and text survive delete and restore. A null text is treated as empty to match
        // the failed case.
        Assert.Equal((status, expected), (restored.OcrStatus, await nest.Documents.GetExtractedTextAsync(scan.Id) ?? ""));
    }

    [Fact]
    public async Task Reindex_one_and_all_and_EnsureSearchIndex_rebuilds_a_cleared_index()
    {
        using var nest = await _temp.OpenAsync();
        var a = (await nest.Import.ExecuteAsync(_temp.Txt("a.txt", "walnut harvest"))).Document;
        var b = (await nest.Import.ExecuteAsync(_temp.Docx("b.docx", "walnut prices"))).Document;

        await nest.SearchIndex.RemoveAsync(a.Id);
        // Reindexing one document reports its extraction status and puts it back in the index.
        Assert.Equal(TextExtractionStatus.Complete, await nest.Reindex.ExecuteAsync(a.Id));
        Assert.Single(await nest.Search.ExecuteAsync("harvest"));
        Assert.Equal(2, await nest.Reindex.ReindexAllAsync());
        Assert.Equal(2, (await nest.Search.ExecuteAsync("walnut")).Count);

        await nest.SearchIndex.RemoveAsync(a.Id);
        await nest.SearchIndex.RemoveAsync(b.Id);
        // EnsureSearchIndex adds back the two missing rows and returns how many it rebuilt, so a
        // second run finds nothing to do and returns 0.
        Assert.Equal(2, await nest.EnsureSearchIndex.ExecuteAsync());
        Assert.Equal(0, await nest.EnsureSearchIndex.ExecuteAsync());
        Assert.Equal(2, (await nest.Search.ExecuteAsync("walnut")).Count);
    }

    [Fact]
    public async Task Search_with_filters_paging_and_count()
    {
        using var nest = await _temp.OpenAsync();
        await nest.Import.ExecuteAsync(_temp.Txt("one.txt", "meadow rent"));
        await nest.Import.ExecuteAsync(_temp.Txt("two.txt", "meadow lease"));
        var docx = (await nest.Import.ExecuteAsync(_temp.Docx("three.docx", "meadow fence"))).Document;

        var hits = await nest.Search.ExecuteAsync("meadow");
        Assert.Equal(3, hits.Count);
        // Snippets mark matched words with square brackets.
        Assert.Contains("[meadow]", hits[0].Snippet);
        // The stray quote and minus sign do not act as an exclusion: the only hit is the Word file
        // that contains both "meadow" and "fence".
        Assert.Equal(docx.Id, Assert.Single(await nest.Search.ExecuteAsync("\"meadow -fence")).Document.Id);
        Assert.Equal(docx.Id, Assert.Single(await nest.Search.ExecuteAsync("meadow", [FileKind.Docx], false, null,
            DocumentSortField.DateImported, true, 10, 0)).Document.Id);
        // "mead" matches as a prefix of meadow. Sorted by title ascending the hits are one, three,
        // two, so page size 2 at offset 2 holds only "two".
        var page2 = await nest.Search.ExecuteAsync("mead", NoKinds, false, null, DocumentSortField.Title, false, 2, 2);
        Assert.Equal("two", Assert.Single(page2).Document.Metadata.Title);
        Assert.Equal(2, await nest.Search.CountMatchesAsync("meadow", [FileKind.Txt], false, null));
        // Blank queries return no hits and a count of zero.
        Assert.Empty(await nest.Search.ExecuteAsync("   "));
        Assert.Equal(0, await nest.Search.CountMatchesAsync("", NoKinds, false, null));
    }

    [Fact]
    public async Task Health_reports_problems_repair_reindexes_and_relink_checks_the_hash()
    {
        using var nest = await _temp.OpenAsync();
        var source = _temp.Txt("kept.txt", "boundary survey");
        var kept = (await nest.Import.ExecuteAsync(source)).Document;
        var scan = (await nest.Import.ExecuteAsync(_temp.Txt("scan.png", "not really a picture"))).Document;
        // Deleting the stored file, adding a stray file under files/, and removing the scan's
        // index row give one problem of each kind. The text-filled .png also has no thumbnail.
        File.Delete(nest.Storage.ResolveAbsolutePath(kept.StoredRelativePath));
        File.WriteAllText(Path.Combine(nest.Library.RootPath, "files", "stray.txt"), "orphan");
        await nest.SearchIndex.RemoveAsync(scan.Id);

        var report = await nest.CheckLibraryHealth.ExecuteAsync();

        Assert.Equal(kept.Id, Assert.Single(report.MissingFiles).Id);
        Assert.Equal("files/stray.txt", Assert.Single(report.OrphanedFiles));
        Assert.Equal(scan.Id, Assert.Single(report.MissingThumbnails));
        Assert.Equal(1, report.MissingFtsRows);

        // Repair reindexes, which clears the missing index row.
        Assert.True((await nest.Repair.ExecuteAsync()).SearchRowsReindexed > 0);
        Assert.Equal(0, (await nest.CheckLibraryHealth.ExecuteAsync()).MissingFtsRows);

        // Relinking checks the new file's hash: different bytes are refused, and the original
        // source is accepted.
        Assert.Equal(RelinkOutcome.ContentMismatch, await nest.Relink.ExecuteAsync(kept.Id, _temp.Txt("other.txt", "different bytes")));
        Assert.Equal(RelinkOutcome.Relinked, await nest.Relink.ExecuteAsync(kept.Id, source));
        Assert.Empty((await nest.CheckLibraryHealth.ExecuteAsync()).MissingFiles);
    }

    [Fact]
    public async Task Collections_create_rename_assign_remove_delete_and_filter()
    {
        using var nest = await _temp.OpenAsync();
        var doc = (await nest.Import.ExecuteAsync(_temp.Txt("tax.txt", "tax return"))).Document;
        await nest.Import.ExecuteAsync(_temp.Txt("other.txt", "other"));

        var taxes = await nest.CreateCollection.ExecuteAsync("Taxes");
        var home = await nest.CreateCollection.ExecuteAsync("Home");
        // Names must be unique for both creating and renaming.
        await Assert.ThrowsAsync<DuplicateCollectionNameException>(() => nest.CreateCollection.ExecuteAsync("Taxes"));
        await Assert.ThrowsAsync<DuplicateCollectionNameException>(() => nest.RenameCollection.ExecuteAsync(home.Id, "Taxes"));
        await nest.RenameCollection.ExecuteAsync(taxes.Id, "Taxes 2024");
        await nest.AssignToCollection.ExecuteAsync(doc.Id, taxes.Id);

        // The collectionId filter limits both listing and counting to members of the collection.
        var members = await nest.Documents.ListRecentWithPreviewsAsync(50, 10, collectionId: taxes.Id);
        Assert.Equal(doc.Id, Assert.Single(members).Document.Id);
        Assert.Equal(1, await nest.Documents.CountAsync(false, NoKinds, null, collectionId: taxes.Id));
        Assert.Equal("Taxes 2024", Assert.Single(await nest.Collections.GetCollectionsForDocumentAsync(doc.Id)).Name);

        await nest.RemoveFromCollection.ExecuteAsync(doc.Id, taxes.Id);
        Assert.Empty(await nest.Documents.ListRecentWithPreviewsAsync(50, 10, collectionId: taxes.Id));
        await nest.DeleteCollection.ExecuteAsync(taxes.Id);
        // Deleting a collection leaves the other one in place.
        Assert.Equal("Home", Assert.Single(await nest.Collections.ListCollectionsAsync()).Name);
    }

    [Fact]
    public async Task Licensing_trial_allows_writes_then_expiry_refuses_them_and_foreign_tokens_are_rejected()
    {
        using var nest = await _temp.OpenAsync();
        // A new library starts in an active trial, so the writes below succeed.
        Assert.Equal(LicenseStatus.TrialActive, nest.LicenseState.Current.Status);
        var doc = (await nest.Import.ExecuteAsync(_temp.Txt("a.txt", "trial write"))).Document;
        var deleted = await nest.Delete.ExecuteAsync((await nest.Import.ExecuteAsync(_temp.Txt("b.txt", "gone"))).Document.Id);
        var collection = await nest.CreateCollection.ExecuteAsync("Trial");

        // Moving the licensing clock 31 days and refreshing ends the trial.
        _temp.LicensingClock.UtcNow += TimeSpan.FromDays(31);
        await nest.LicenseState.RefreshAsync();
        Assert.Equal(LicenseStatus.TrialExpired, nest.LicenseState.Current.Status);

        var refused = new Func<Task>[]
        {
            () => nest.Import.ExecuteAsync(_temp.Txt("c.txt", "late")),
            () => nest.ImportFromArchive.ExecuteAsync(Path.Combine(_temp.Dir, "none.zip")),
            () => nest.UpdateMetadata.ExecuteAsync(doc.Id, doc.Metadata, true),
            () => nest.SetPinned.ExecuteAsync(doc.Id, true),
            () => nest.Delete.ExecuteAsync(doc.Id),
            () => nest.Restore.ExecuteAsync(deleted),
            () => nest.CreateCollection.ExecuteAsync("Late"),
            () => nest.RenameCollection.ExecuteAsync(collection.Id, "Late"),
            () => nest.AssignToCollection.ExecuteAsync(doc.Id, collection.Id),
            () => nest.RemoveFromCollection.ExecuteAsync(doc.Id, collection.Id),
            () => nest.DeleteCollection.ExecuteAsync(collection.Id),
            () => nest.RunOcr.ExecuteAsync(doc.Id),
        };
        foreach (var write in refused)
        {
            await Assert.ThrowsAsync<OperationNotPermittedException>(write);
        }

        // Only "a.txt" remains: "b.txt" was deleted during the trial and the later imports were
        // refused.
        Assert.Equal(1, await nest.Documents.CountAsync());

        // A new library folder shares the per-user trial, so it starts expired too.
        using (var other = await _temp.OpenAsync(Path.Combine(_temp.Dir, "second library")))
        {
            Assert.Equal(LicenseStatus.TrialExpired, other.LicenseState.Current.Status);
        }

        // A token signed with a freshly generated P-256 key fails signature validation and leaves
        // the status at TrialExpired.
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = EcdsaLicenseSigner.Issue(new LicensePayload(1, "Nest", "Personal", 1, "Perpetual", "L-1",
            _temp.LicensingClock.UtcNow, "Test", null), foreignKey);
        var result = await nest.ImportLicense.ExecuteAsync(token);
        Assert.False(result.IsAccepted);
        Assert.Equal(LicenseValidationFailureReason.SignatureInvalid, result.Failure?.Reason);
        Assert.Equal(LicenseStatus.TrialExpired, nest.LicenseState.Current.Status);
    }

    [Fact]
    public async Task Migrator_creates_once_backs_up_before_upgrade_and_refuses_newer_databases()
    {
        var dbPath = Path.Combine(_temp.Dir, "nest.db");
        var factory = new SqliteConnectionFactory(dbPath);
        await new SqliteMigrator(factory).MigrateAsync();
        // Running the migrator twice on a new database records one schema version and makes no
        // backup.
        await new SqliteMigrator(factory).MigrateAsync();
        Assert.Equal(1, await CountAsync(factory, "SELECT COUNT(*) FROM schema_version;"));
        Assert.False(File.Exists(dbPath + ".pre-upgrade.bak"));

        var state = new AppStateStore(factory);
        await state.SetAsync("ui.theme", "dark");
        await state.SetAsync("ui.theme", "light");
        // The value written last is read back through a separate connection factory, so it was
        // persisted. A missing key reads as null.
        Assert.Equal("light", await new AppStateStore(new SqliteConnectionFactory(dbPath)).GetAsync("ui.theme"));
        Assert.Null(await state.GetAsync("missing"));

        // Adding a version 2 migration makes the migrator back up the database file before
        // upgrading, then record version 2.
        var upgrade = SchemaMigrations.All.Append(new SchemaMigration(2, "Next", "CREATE TABLE next_table (id INTEGER);")).ToList();
        await new SqliteMigrator(factory, upgrade).MigrateAsync();
        Assert.True(File.Exists(dbPath + ".pre-upgrade.bak"));
        Assert.Equal(2, await CountAsync(factory, "SELECT MAX(version) FROM schema_version;"));

        // The default migrations stop at version 1, so a database at version 2 is refused with
        // both versions reported.
        var ex = await Assert.ThrowsAsync<DatabaseTooNewException>(() => new SqliteMigrator(factory).MigrateAsync());
        Assert.Equal((2, 1), (ex.DatabaseVersion, ex.SupportedVersion));
    }

    private static async Task<int> CountAsync(SqliteConnectionFactory factory, string sql)
    {
        await using var connection = await factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The scalar result is converted to int whatever numeric type SQLite returns.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    private static async Task AddFileAsync(IExportArchive archive, string entryPath, string file)
    {
        await using var stream = File.OpenRead(file);
        await archive.AddFileAsync(entryPath, stream);
    }

    /// <summary>
    /// Lower-case hex SHA-256, the form the manifest's hash field uses.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
}
