/*
 * Stores document records and their extracted and OCR text in nest.db through the shared
 * SqliteConnectionFactory, which runs every statement here: writes go through WriteAsync, reads
 * through QueryAsync or ScalarIntAsync, each given the SQL, a callback that binds parameters and,
 * for queries, a row reader. BindRecord and ReadRecord are the two directions of one column
 * mapping, and ReadRecord reads by the position set in Columns. Filtered lists and counts take
 * their WHERE conditions and binder from DocumentFilterSql and their ORDER BY from
 * DocumentSortSql, so a list and its count select the same rows. Times are stored as round-trip
 * UTC strings through FormatUtc and read back through ParseUtc.
 */
using System.Globalization;
using System.Text.Json;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Infrastructure.Database;
using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Document rows in nest.db. Text lives beside the row in <c>document_content</c> (extraction) and
/// <c>ocr_result</c> (OCR); where both exist the OCR text wins once OCR succeeded.
/// </summary>
public sealed class SqliteDocumentRepository : IDocumentRepository
{
    /// <summary>
    /// The order here is a contract: ReadRecord reads columns 0 to 20 by index, and the preview
    /// query appends its text as column 21, so inserting or moving a column shifts every index that
    /// follows.
    /// </summary>
    private const string Columns =
        "d.id, d.title, d.document_date, d.language, d.source, d.notes, d.document_category_id, d.tags, " +
        "d.original_file_name, d.stored_relative_path, d.content_hash, d.file_kind, d.mime_type, d.file_size_bytes, " +
        "d.imported_at_utc, d.import_status, d.text_extraction_status, d.ocr_status, d.has_extractable_text, " +
        "d.is_archived, d.needs_review";

    /// <summary>OCR text when OCR read the document, else the extracted text.</summary>
    private const string BestText =
        "CASE WHEN d.ocr_status IN ('Succeeded', 'LowConfidence') AND o.text IS NOT NULL AND o.text <> '' " +
        "THEN o.text ELSE c.text END";

    /// <summary>
    /// LEFT joins keep a document that has neither a content row nor an OCR row; BestText then
    /// yields NULL for it. The upserts below conflict on document_id, so each join adds at most one
    /// row per document.
    /// </summary>
    private const string TextJoins =
        "LEFT JOIN document_content c ON c.document_id = d.id LEFT JOIN ocr_result o ON o.document_id = d.id";

    /// <summary>
    /// Used by every method; the repository holds no connection of its own.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteDocumentRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Binds all 21 columns through BindRecord, whose parameter names are shared with UpdateAsync.
    /// The pinned column is not in the insert, so a new row gets whatever the table gives it.
    /// </summary>
    public Task AddAsync(DocumentRecord document, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            """
            INSERT INTO documents (id, title, document_date, language, source, notes, document_category_id, tags,
                original_file_name, stored_relative_path, content_hash, file_kind, mime_type, file_size_bytes,
                imported_at_utc, import_status, text_extraction_status, ocr_status, has_extractable_text, is_archived,
                needs_review)
            VALUES ($id, $title, $documentDate, $language, $source, $notes, $category, $tags,
                $originalFileName, $storedRelativePath, $contentHash, $fileKind, $mimeType, $fileSizeBytes,
                $importedAt, $importStatus, $textStatus, $ocrStatus, $hasText, $isArchived, $needsReview);
            """,
            command => BindRecord(command, document),
            cancellationToken);

    /// <summary>
    /// Rewrites every mapped column, including content hash and import time, from the record;
    /// pinned is not among them and keeps the value SetPinnedAsync wrote. When the id is unknown
    /// the WHERE matches no row.
    /// </summary>
    public Task UpdateAsync(DocumentRecord document, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            """
            UPDATE documents SET title = $title, document_date = $documentDate, language = $language,
                source = $source, notes = $notes, document_category_id = $category, tags = $tags,
                original_file_name = $originalFileName, stored_relative_path = $storedRelativePath,
                content_hash = $contentHash, file_kind = $fileKind, mime_type = $mimeType,
                file_size_bytes = $fileSizeBytes, imported_at_utc = $importedAt, import_status = $importStatus,
                text_extraction_status = $textStatus, ocr_status = $ocrStatus, has_extractable_text = $hasText,
                is_archived = $isArchived, needs_review = $needsReview
            WHERE id = $id;
            """,
            command => BindRecord(command, document),
            cancellationToken);

    /// <summary>
    /// Ids are compared in their ToString form, the same form BindRecord stores; an unknown id
    /// gives no rows and so null.
    /// </summary>
    public async Task<DocumentRecord?> GetAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        var rows = await _connectionFactory.QueryAsync(
            $"SELECT {Columns} FROM documents d WHERE d.id = $id;",
            command => command.Parameters.AddWithValue("$id", id.ToString()),
            ReadRecord,
            cancellationToken).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Ties on import time fall back to id, so repeated calls return the same order. FormatUtc
    /// writes every time in one fixed-width UTC form, so ordering the strings orders the instants.
    /// </summary>
    public Task<IReadOnlyList<DocumentRecord>> ListRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        _connectionFactory.QueryAsync(
            $"SELECT {Columns} FROM documents d ORDER BY d.imported_at_utc DESC, d.id DESC LIMIT $limit;",
            command => command.Parameters.AddWithValue("$limit", limit),
            ReadRecord,
            cancellationToken);

    /// <summary>
    /// Returns one page of records, each with the first previewChars characters of its best text,
    /// under the same filters that the filtered CountAsync applies.
    /// </summary>
    public Task<IReadOnlyList<DocumentWithPreview>> ListRecentWithPreviewsAsync(
        int limit,
        int previewChars,
        bool needsReviewOnly = false,
        IReadOnlyCollection<FileKind>? kinds = null,
        DocumentCategory? category = null,
        DocumentSortField sort = DocumentSortField.DateImported,
        bool descending = true,
        int offset = 0,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        // A null kinds collection is passed on as an empty one.
        var (conditions, bind) = DocumentFilterSql.Build(
            needsReviewOnly, kinds ?? Array.Empty<FileKind>(), category, duplicatesOnly, collectionId);
        // Pinned documents are put first only when no filter condition is active; the duplicates
        // view groups rows by content hash.
        var orderBy = DocumentSortSql.BuildOrderBy(
            sort, descending, groupByContentHash: duplicatesOnly, pinnedFirst: conditions.Count == 0);
        // COALESCE turns a document with no text into an empty string, so reading column 21 with
        // GetString never meets NULL. substr counts from 1, so previewChars 200 yields the first
        // 200 characters.
        var sql =
            $"SELECT {Columns}, substr(COALESCE({BestText}, ''), 1, $previewChars) " +
            $"FROM documents d {TextJoins}{Where(conditions)} {orderBy} LIMIT $limit OFFSET $offset;";

        return _connectionFactory.QueryAsync(
            sql,
            command =>
            {
                bind(command);
                // A negative preview length is clamped to 0, which makes substr return an empty
                // string.
                command.Parameters.AddWithValue("$previewChars", Math.Max(0, previewChars));
                command.Parameters.AddWithValue("$limit", limit);
                // A negative offset is clamped to 0; limit is passed as given.
                command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            },
            reader => new DocumentWithPreview(ReadRecord(reader), reader.GetString(21)),
            cancellationToken);
    }

    /// <summary>
    /// EXISTS yields 0 or 1, so the comparison with 1 is the answer.
    /// </summary>
    public async Task<bool> ExistsByContentHashAsync(string contentHash, CancellationToken cancellationToken = default) =>
        await _connectionFactory.ScalarIntAsync(
            "SELECT EXISTS (SELECT 1 FROM documents WHERE content_hash = $hash);",
            command => command.Parameters.AddWithValue("$hash", contentHash),
            cancellationToken).ConfigureAwait(false) == 1;

    /// <summary>
    /// Oldest import first, ties broken by id; an unknown hash gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<DocumentId>> FindIdsByContentHashAsync(string contentHash, CancellationToken cancellationToken = default) =>
        _connectionFactory.QueryAsync(
            "SELECT id FROM documents WHERE content_hash = $hash ORDER BY imported_at_utc, id;",
            command => command.Parameters.AddWithValue("$hash", contentHash),
            reader => DocumentId.Parse(reader.GetString(0)),
            cancellationToken);

    public Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        _connectionFactory.ScalarIntAsync("SELECT COUNT(*) FROM documents;", _ => { }, cancellationToken);

    /// <summary>
    /// Uses the same DocumentFilterSql conditions as ListRecentWithPreviewsAsync, so the count
    /// matches the pages that method returns.
    /// </summary>
    public Task<int> CountAsync(
        bool needsReviewOnly,
        IReadOnlyCollection<FileKind> kinds,
        DocumentCategory? category,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        var (conditions, bind) = DocumentFilterSql.Build(needsReviewOnly, kinds, category, duplicatesOnly, collectionId);
        return _connectionFactory.ScalarIntAsync($"SELECT COUNT(*) FROM documents d{Where(conditions)};", bind, cancellationToken);
    }

    /// <summary>
    /// The shared subquery text is appended right after "d.", so it is tested against a column of
    /// the outer documents row.
    /// </summary>
    public Task<int> CountDuplicateDocumentsAsync(CancellationToken cancellationToken = default) =>
        _connectionFactory.ScalarIntAsync(
            $"SELECT COUNT(*) FROM documents d WHERE d.{DocumentFilterSql.DuplicateContentHashSubquery};",
            _ => { },
            cancellationToken);

    /// <summary>
    /// A kind with no documents is absent from the dictionary rather than mapped to 0. Enum.Parse
    /// throws if a stored file_kind is not a FileKind name.
    /// </summary>
    public async Task<IReadOnlyDictionary<FileKind, int>> GetCountsByKindAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _connectionFactory.QueryAsync(
            "SELECT file_kind, COUNT(*) FROM documents GROUP BY file_kind;",
            _ => { },
            reader => (Kind: Enum.Parse<FileKind>(reader.GetString(0)), Count: reader.GetInt32(1)),
            cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.Kind, r => r.Count);
    }

    /// <summary>
    /// Tags are stored as a JSON array and json_each expands each element into a row. DISTINCT is
    /// case-sensitive, so "Tax" and "tax" both come back; the case-insensitive sort with the exact
    /// value as tie-breaker makes the order fixed, for example ["tax", "Bank"] gives Bank, then
    /// tax.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAllTagNamesAsync(CancellationToken cancellationToken = default) =>
        _connectionFactory.QueryAsync(
            "SELECT DISTINCT j.value FROM documents d, json_each(d.tags) j ORDER BY j.value COLLATE NOCASE, j.value;",
            _ => { },
            reader => reader.GetString(0),
            cancellationToken);

    /// <summary>
    /// Writes the status onto the documents row and upserts the text into document_content, one
    /// content row per document; a repeat run replaces the text, engine, flag and time.
    /// </summary>
    public async Task UpdateExtractionResultAsync(
        DocumentId id,
        TextExtractionStatus status,
        string? text,
        string engineName,
        bool wasTruncated,
        DateTimeOffset extractedAtUtc,
        CancellationToken cancellationToken = default)
    {
        await _connectionFactory.WriteAsync(
            """
            UPDATE documents SET text_extraction_status = $status WHERE id = $id;
            INSERT INTO document_content (document_id, text, engine_name, was_truncated, extracted_at_utc)
            VALUES ($id, $text, $engine, $truncated, $at)
            ON CONFLICT (document_id) DO UPDATE SET text = excluded.text, engine_name = excluded.engine_name,
                was_truncated = excluded.was_truncated, extracted_at_utc = excluded.extracted_at_utc;
            """,
            command => BindResult(command, id, status.ToString(), text, engineName, wasTruncated, extractedAtUtc),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// pinned is not in Columns, so DocumentRecord does not carry it and AddAsync and UpdateAsync
    /// leave it untouched.
    /// </summary>
    public Task SetPinnedAsync(DocumentId id, bool pinned, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            "UPDATE documents SET pinned = $pinned WHERE id = $id;",
            command =>
            {
                command.Parameters.AddWithValue("$id", id.ToString());
                command.Parameters.AddWithValue("$pinned", pinned ? 1 : 0);
            },
            cancellationToken);

    /// <summary>
    /// Shares the query of GetExtractedTextWithFlagAsync, so an unknown id throws
    /// DocumentNotFoundException here as well.
    /// </summary>
    public async Task<string?> GetExtractedTextAsync(DocumentId id, CancellationToken cancellationToken = default) =>
        (await GetExtractedTextWithFlagAsync(id, cancellationToken).ConfigureAwait(false)).Text;

    /// <summary>
    /// The truncation flag follows the same test as BestText, so it always describes the text
    /// returned beside it; COALESCE gives 0 when there is no content row.
    /// </summary>
    public async Task<(string? Text, bool WasTruncated)> GetExtractedTextWithFlagAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        var rows = await _connectionFactory.QueryAsync(
            $"""
            SELECT {BestText},
                CASE WHEN d.ocr_status IN ('Succeeded', 'LowConfidence') AND o.text IS NOT NULL AND o.text <> ''
                    THEN o.was_truncated ELSE COALESCE(c.was_truncated, 0) END
            FROM documents d {TextJoins} WHERE d.id = $id;
            """,
            command => command.Parameters.AddWithValue("$id", id.ToString()),
            reader => (Text: reader.IsDBNull(0) ? null : reader.GetString(0), WasTruncated: reader.GetInt64(1) != 0),
            cancellationToken).ConfigureAwait(false);
        // Unlike GetAsync, a missing document throws instead of returning null.
        return rows.Count == 0 ? throw new DocumentNotFoundException(id) : rows[0];
    }

    /// <summary>
    /// Returns the text BestText would pick together with its engine, truncation flag and time;
    /// null both for an unknown id and when the chosen source has no text.
    /// </summary>
    public async Task<RestorableExtractedText?> GetRestorableExtractedTextAsync(DocumentId id, CancellationToken cancellationToken = default)
    {
        var rows = await _connectionFactory.QueryAsync(
            $"""
            SELECT o.text, o.was_truncated, o.ocr_engine, o.extracted_at_utc,
                c.text, c.was_truncated, c.engine_name, c.extracted_at_utc,
                d.ocr_status IN ('Succeeded', 'LowConfidence') AND o.text IS NOT NULL AND o.text <> ''
            FROM documents d {TextJoins} WHERE d.id = $id;
            """,
            command => command.Parameters.AddWithValue("$id", id.ToString()),
            reader =>
            {
                // The OCR columns come first, so an offset of 0 reads OCR and 4 reads extraction.
                var offset = reader.GetInt64(8) != 0 ? 0 : 4;
                // The chosen text column is NULL when, for example, OCR did not succeed and the
                // document has no content row, or its content row was saved with null text. With
                // ocr_status Failed and content text "abc", offset is 4 and columns 4 to 7 are
                // read.
                return reader.IsDBNull(offset)
                    ? null
                    : new RestorableExtractedText(
                        reader.GetString(offset),
                        reader.GetInt64(offset + 1) != 0,
                        reader.GetString(offset + 2),
                        ParseUtc(reader.GetString(offset + 3)));
            },
            cancellationToken).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Mirrors UpdateExtractionResultAsync for ocr_result, whose engine column is named ocr_engine;
    /// once OCR succeeded this text becomes the one BestText returns.
    /// </summary>
    public Task UpdateOcrResultAsync(
        DocumentId id,
        OcrStatus status,
        string? text,
        string engineName,
        bool wasTruncated,
        DateTimeOffset extractedAtUtc,
        CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            """
            UPDATE documents SET ocr_status = $status WHERE id = $id;
            INSERT INTO ocr_result (document_id, text, ocr_engine, was_truncated, extracted_at_utc)
            VALUES ($id, $text, $engine, $truncated, $at)
            ON CONFLICT (document_id) DO UPDATE SET text = excluded.text, ocr_engine = excluded.ocr_engine,
                was_truncated = excluded.was_truncated, extracted_at_utc = excluded.extracted_at_utc;
            """,
            command => BindResult(command, id, status.ToString(), text, engineName, wasTruncated, extractedAtUtc),
            // The OCR text is already computed, so the save runs to completion even if the caller
            // cancels.
            CancellationToken.None);

    /// <summary>
    /// fts_index is an FTS5 virtual table, which takes no foreign key, so its row is deleted by its
    /// own statement before the document row.
    /// </summary>
    public Task DeleteAsync(DocumentId id, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            // document_content, ocr_result and document_groups follow through ON DELETE CASCADE.
            "DELETE FROM fts_index WHERE document_id = $id; DELETE FROM documents WHERE id = $id;",
            command => command.Parameters.AddWithValue("$id", id.ToString()),
            cancellationToken);

    /// <summary>
    /// Converting to UTC first makes every stored offset +00:00, which keeps string comparison in
    /// time order.
    /// </summary>
    internal static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by FormatUtc.
    /// </summary>
    internal static DateTimeOffset ParseUtc(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Returns an empty string when no condition is active; otherwise the clause starts with a
    /// space so it can follow the FROM part directly.
    /// </summary>
    private static string Where(IReadOnlyList<string> conditions) =>
        conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", conditions);

    /// <summary>
    /// Optional fields are bound as DBNull so they are stored as SQL NULL; enums are stored by
    /// name, except category, which is stored as its number.
    /// </summary>
    private static void BindRecord(SqliteCommand command, DocumentRecord document)
    {
        var metadata = document.Metadata;
        var p = command.Parameters;
        p.AddWithValue("$id", document.Id.ToString());
        p.AddWithValue("$title", metadata.Title);
        // The yyyy-MM-dd form here is the one ReadRecord parses back with ParseExact.
        p.AddWithValue("$documentDate", (object?)metadata.DocumentDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        p.AddWithValue("$language", (object?)metadata.Language ?? DBNull.Value);
        p.AddWithValue("$source", (object?)metadata.Source ?? DBNull.Value);
        p.AddWithValue("$notes", (object?)metadata.Notes ?? DBNull.Value);
        // Stored as the enum's number and cast back in ReadRecord, so renumbering DocumentCategory
        // changes the meaning of rows already stored.
        p.AddWithValue("$category", (int)metadata.Category);
        // Only tag names are kept, as a JSON array that ReadRecord and GetAllTagNamesAsync both
        // read.
        p.AddWithValue("$tags", JsonSerializer.Serialize(metadata.Tags.Select(t => t.Name)));
        p.AddWithValue("$originalFileName", document.OriginalFileName);
        p.AddWithValue("$storedRelativePath", document.StoredRelativePath);
        p.AddWithValue("$contentHash", document.ContentHash);
        p.AddWithValue("$fileKind", document.FileKind.ToString());
        p.AddWithValue("$mimeType", document.MimeType);
        p.AddWithValue("$fileSizeBytes", document.FileSizeBytes);
        p.AddWithValue("$importedAt", FormatUtc(document.ImportedAtUtc));
        p.AddWithValue("$importStatus", document.ImportStatus.ToString());
        p.AddWithValue("$textStatus", document.TextExtractionStatus.ToString());
        p.AddWithValue("$ocrStatus", document.OcrStatus.ToString());
        p.AddWithValue("$hasText", document.HasExtractableText ? 1 : 0);
        p.AddWithValue("$isArchived", document.IsArchived ? 1 : 0);
        p.AddWithValue("$needsReview", document.NeedsReview ? 1 : 0);
    }

    /// <summary>
    /// Shared by the extraction and OCR saves; null text is stored as SQL NULL, which
    /// GetRestorableExtractedTextAsync then treats as no text.
    /// </summary>
    private static void BindResult(
        SqliteCommand command, DocumentId id, string status, string? text, string engineName, bool wasTruncated, DateTimeOffset at)
    {
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$text", (object?)text ?? DBNull.Value);
        command.Parameters.AddWithValue("$engine", engineName);
        command.Parameters.AddWithValue("$truncated", wasTruncated ? 1 : 0);
        command.Parameters.AddWithValue("$at", FormatUtc(at));
    }

    /// <summary>
    /// Column indexes follow Columns; the local Text helper maps SQL NULL to null.
    /// </summary>
    private static DocumentRecord ReadRecord(SqliteDataReader r)
    {
        string? Text(int i) => r.IsDBNull(i) ? null : r.GetString(i);

        // A stored JSON null deserializes to null and is replaced by an empty tag list.
        var tags = JsonSerializer.Deserialize<string[]>(r.GetString(7)) ?? Array.Empty<string>();
        var metadata = new DocumentMetadata(
            Title: r.GetString(1),
            DocumentDate: Text(2) is { } date ? DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            Source: Text(4),
            Category: (DocumentCategory)r.GetInt32(6),
            Tags: tags.Select(t => new Tag(t)).ToList(),
            Language: Text(3),
            Notes: Text(5));

        // The positional arguments take columns 8 to 19 in order; NeedsReview, column 20, is set
        // by the initializer.
        return new DocumentRecord(
            DocumentId.Parse(r.GetString(0)),
            metadata,
            r.GetString(8),
            r.GetString(9),
            r.GetString(10),
            Enum.Parse<FileKind>(r.GetString(11)),
            r.GetString(12),
            r.GetInt64(13),
            ParseUtc(r.GetString(14)),
            Enum.Parse<ImportStatus>(r.GetString(15)),
            Enum.Parse<TextExtractionStatus>(r.GetString(16)),
            Enum.Parse<OcrStatus>(r.GetString(17)),
            r.GetInt64(18) != 0,
            r.GetInt64(19) != 0)
        {
            NeedsReview = r.GetInt64(20) != 0,
        };
    }
}
