/*
 * Holds the single nest.db schema step, version 1, which creates the whole schema in one script.
 * That covers documents with their file and processing state, one-row-per-document tables for
 * extracted text and OCR text, collections with a document link table, an FTS5 search table and a
 * key-value app state table.
 */
namespace CalraRix.Nest.Infrastructure.Database;

/// <summary>One schema step: applied once, in version order, inside its own transaction.</summary>
public sealed record SchemaMigration(int Version, string Description, string Sql);

/// <summary>
/// The schema of nest.db. Append new versions; never edit one that has shipped.
/// </summary>
internal static class SchemaMigrations
{
    /// <summary>
    /// Child rows in document_content, ocr_result and document_groups go with their document or
    /// collection through ON DELETE CASCADE, which SQLite applies only on connections with
    /// foreign_keys enabled. The composite key of document_groups lets a document join a given
    /// collection only once, collection names are unique, and the needs_review index is partial,
    /// covering only rows where the flag is 1. In fts_index the document_id column is stored but
    /// not tokenised, so searches match only title and body, and its rows are not tied to documents
    /// by any foreign key.
    /// </summary>
    public static IReadOnlyList<SchemaMigration> All { get; } =
    [
        new SchemaMigration(1, "Documents, extracted text, OCR results, collections, search index and app state",
            """
            CREATE TABLE documents (
                id                     TEXT NOT NULL PRIMARY KEY,
                title                  TEXT NOT NULL,
                document_date          TEXT NULL,
                language               TEXT NULL,
                source                 TEXT NULL,
                notes                  TEXT NULL,
                document_category_id   INTEGER NOT NULL DEFAULT 0,
                tags                   TEXT NOT NULL DEFAULT '[]',
                original_file_name     TEXT NOT NULL,
                stored_relative_path   TEXT NOT NULL,
                content_hash           TEXT NOT NULL,
                file_kind              TEXT NOT NULL,
                mime_type              TEXT NOT NULL,
                file_size_bytes        INTEGER NOT NULL,
                imported_at_utc        TEXT NOT NULL,
                import_status          TEXT NOT NULL,
                text_extraction_status TEXT NOT NULL,
                ocr_status             TEXT NOT NULL,
                has_extractable_text   INTEGER NOT NULL,
                is_archived            INTEGER NOT NULL,
                needs_review           INTEGER NOT NULL DEFAULT 0,
                pinned                 INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX idx_documents_content_hash ON documents (content_hash);
            CREATE INDEX idx_documents_imported_at ON documents (imported_at_utc);
            CREATE INDEX idx_documents_needs_review ON documents (needs_review) WHERE needs_review = 1;

            CREATE TABLE document_content (
                document_id      TEXT NOT NULL PRIMARY KEY REFERENCES documents (id) ON DELETE CASCADE,
                text             TEXT NULL,
                engine_name      TEXT NOT NULL,
                was_truncated    INTEGER NOT NULL,
                extracted_at_utc TEXT NOT NULL
            );

            CREATE TABLE ocr_result (
                document_id      TEXT NOT NULL PRIMARY KEY REFERENCES documents (id) ON DELETE CASCADE,
                text             TEXT NULL,
                ocr_engine       TEXT NOT NULL,
                was_truncated    INTEGER NOT NULL,
                extracted_at_utc TEXT NOT NULL
            );

            CREATE TABLE collections (
                id             TEXT NOT NULL PRIMARY KEY,
                name           TEXT NOT NULL UNIQUE,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );

            CREATE TABLE document_groups (
                group_id     TEXT NOT NULL REFERENCES collections (id) ON DELETE CASCADE,
                document_id  TEXT NOT NULL REFERENCES documents (id) ON DELETE CASCADE,
                added_at_utc TEXT NOT NULL,
                PRIMARY KEY (group_id, document_id)
            );
            CREATE INDEX idx_document_groups_document ON document_groups (document_id);

            CREATE VIRTUAL TABLE fts_index USING fts5 (document_id UNINDEXED, title, body);

            CREATE TABLE app_state (
                key   TEXT NOT NULL PRIMARY KEY,
                value TEXT NULL
            );
            """),
    ];
}
