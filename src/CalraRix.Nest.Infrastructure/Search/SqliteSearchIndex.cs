/*
 * Keeps one FTS5 row per document in fts_index and answers text searches from it. IndexAsync
 * replaces a document's row, putting its metadata words in the title column and its text in the
 * body column. Every search first turns the typed text into a MATCH expression through
 * ToMatchExpression and returns nothing when no word is left. The filtered search and count join
 * the documents table and reuse DocumentFilterSql conditions, with the MATCH condition always
 * placed first. Scores come from bm25, negated so that higher means better.
 */
using System.Text.RegularExpressions;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Domain.Search;
using CalraRix.Nest.Infrastructure.Database;
using CalraRix.Nest.Infrastructure.Documents;

namespace CalraRix.Nest.Infrastructure.Search;

/// <summary>
/// FTS5 index in nest.db (<c>fts_index</c>): one row per document, its metadata in <c>title</c> and
/// its extracted or OCR text in <c>body</c>.
/// </summary>
public sealed partial class SqliteSearchIndex : ISearchIndex
{
    /// <summary>Column -1 takes the snippet from whichever column matched, title or body.</summary>
    private const string Snippet = "snippet(fts_index, -1, '[', ']', '…', 16)";

    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteSearchIndex(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// The title column joins the title, source, notes, original file name and tag names with
    /// spaces, skipping blank values; title "Lease", no source or notes, file "lease.pdf" and tag
    /// "home" give "Lease lease.pdf home". Null text is indexed as an empty body.
    /// </summary>
    public Task IndexAsync(DocumentRecord document, string? extractedText, CancellationToken cancellationToken = default)
    {
        var metadata = document.Metadata;
        var title = string.Join(' ', new[] { metadata.Title, metadata.Source, metadata.Notes, document.OriginalFileName }
            .Concat(metadata.Tags.Select(t => t.Name))
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // An FTS5 table has no unique key to upsert on, so the document's old row is deleted first.
        return _connectionFactory.WriteAsync(
            """
            DELETE FROM fts_index WHERE document_id = $id;
            INSERT INTO fts_index (document_id, title, body) VALUES ($id, $title, $body);
            """,
            command =>
            {
                command.Parameters.AddWithValue("$id", document.Id.ToString());
                command.Parameters.AddWithValue("$title", title);
                command.Parameters.AddWithValue("$body", extractedText ?? string.Empty);
            },
            cancellationToken);
    }

    public Task RemoveAsync(DocumentId id, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            "DELETE FROM fts_index WHERE document_id = $id;",
            command => command.Parameters.AddWithValue("$id", id.ToString()),
            cancellationToken);

    /// <summary>
    /// A query without words or a limit of zero or less returns an empty list without touching the
    /// database. bm25 is lower for better matches, so ascending order puts the best first.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(SearchQuery query, int limit, CancellationToken cancellationToken = default)
    {
        var match = ToMatchExpression(query);
        if (match is null || limit <= 0)
        {
            return Array.Empty<SearchResult>();
        }

        return await _connectionFactory.QueryAsync(
            $"SELECT document_id, {Snippet}, bm25(fts_index) FROM fts_index WHERE fts_index MATCH $match ORDER BY bm25(fts_index) LIMIT $limit;",
            command =>
            {
                command.Parameters.AddWithValue("$match", match);
                command.Parameters.AddWithValue("$limit", limit);
            },
            ReadResult,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rows are ordered by the chosen sort field rather than by relevance; the bm25 value is still
    /// returned as the score.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(
        SearchQuery query,
        IReadOnlyCollection<FileKind> kinds,
        bool needsReviewOnly,
        DocumentCategory? category,
        DocumentSortField sort,
        bool descending,
        int limit,
        int offset,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        var match = ToMatchExpression(query);
        if (match is null || limit <= 0)
        {
            return Array.Empty<SearchResult>();
        }

        var (conditions, bind) = DocumentFilterSql.Build(needsReviewOnly, kinds, category, duplicatesOnly, collectionId);
        var orderBy = DocumentSortSql.BuildOrderBy(sort, descending, groupByContentHash: duplicatesOnly);
        return await _connectionFactory.QueryAsync(
            $"SELECT f.document_id, {Snippet}, bm25(fts_index) FROM fts_index f JOIN documents d ON d.id = f.document_id " +
            $"WHERE {Where(conditions)} {orderBy} LIMIT $limit OFFSET $offset;",
            command =>
            {
                bind(command);
                command.Parameters.AddWithValue("$match", match);
                command.Parameters.AddWithValue("$limit", limit);
                command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            },
            ReadResult,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 0 when the query has no words; there is no limit, so this counts every match under
    /// the filters.
    /// </summary>
    public async Task<int> CountMatchesAsync(
        SearchQuery query,
        IReadOnlyCollection<FileKind> kinds,
        bool needsReviewOnly,
        DocumentCategory? category,
        bool duplicatesOnly = false,
        GroupId? collectionId = null,
        CancellationToken cancellationToken = default)
    {
        var match = ToMatchExpression(query);
        if (match is null)
        {
            return 0;
        }

        var (conditions, bind) = DocumentFilterSql.Build(needsReviewOnly, kinds, category, duplicatesOnly, collectionId);
        return await _connectionFactory.ScalarIntAsync(
            $"SELECT COUNT(*) FROM fts_index f JOIN documents d ON d.id = f.document_id WHERE {Where(conditions)};",
            command =>
            {
                bind(command);
                command.Parameters.AddWithValue("$match", match);
            },
            cancellationToken).ConfigureAwait(false);
    }

    public Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        _connectionFactory.ScalarIntAsync("SELECT COUNT(*) FROM fts_index;", _ => { }, cancellationToken);

    /// <summary>
    /// Turns typed text into an FTS5 expression of quoted prefix terms, all required, so quotes,
    /// dashes and operator words are searched as plain words. Null when no word is left.
    /// </summary>
    internal static string? ToMatchExpression(SearchQuery query)
    {
        // Each run of letters, digits or underscores becomes a quoted prefix term; "tax-return OR
        // x" gives "tax"* "return"* "OR"* "x"*. FTS5 requires every space-separated term, and the
        // pattern never matches a quote, so no term can break out of its quotes.
        var words = WordPattern().Matches(query.Text).Select(m => "\"" + m.Value + "\"*").ToList();
        return words.Count == 0 ? null : string.Join(' ', words);
    }

    /// <summary>
    /// The MATCH condition is always first, so the WHERE clause is never empty, even with no
    /// filters.
    /// </summary>
    private static string Where(IReadOnlyList<string> conditions) =>
        string.Join(" AND ", conditions.Prepend("fts_index MATCH $match"));

    private static SearchResult ReadResult(Microsoft.Data.Sqlite.SqliteDataReader reader) =>
        // bm25 is lower for better matches, so it is negated into a score where higher is better.
        new(DocumentId.Parse(reader.GetString(0)), reader.IsDBNull(1) ? string.Empty : reader.GetString(1), -reader.GetDouble(2));

    /// <summary>
    /// \p{L} covers letters and \p{N} digits of any script.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}_]+")]
    private static partial Regex WordPattern();
}
