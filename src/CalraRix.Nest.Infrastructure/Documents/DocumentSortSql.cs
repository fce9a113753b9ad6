using CalraRix.Nest.Application.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Maps the lossless <see cref="DocumentSortField"/> enum to a stable ORDER BY
/// clause, always terminated by an <c>id DESC</c> tie-breaker so paging
/// is deterministic.
/// </summary>
internal static class DocumentSortSql
{
    /// <summary>
    /// When <paramref name="pinnedFirst"/> is set (applied only on the
    /// unfiltered view) the SQL orders pinned rows before the field's own
    /// ordering. The default keeps the ORDER BY byte-identical to the
    /// shape without pinning.
    /// </summary>
    public static string BuildOrderBy(
        DocumentSortField sort,
        bool descending,
        bool groupByContentHash = false,
        bool pinnedFirst = false)
    {
        var direction = descending ? "DESC" : "ASC";
        // Grouping by hash comes before pinning, so duplicate copies stay together even when only
        // some are pinned.
        var groupPrefix = groupByContentHash ? "d.content_hash, " : string.Empty;
        var pinnedPrefix = pinnedFirst ? "d.pinned DESC, " : string.Empty;
        return sort switch
        {
            DocumentSortField.DateImported =>
                $"ORDER BY {groupPrefix}{pinnedPrefix}d.imported_at_utc {direction}, d.id DESC",
            DocumentSortField.DocumentDate =>
                // Order by a NULL flag first so undated rows always sort last.
                $"ORDER BY {groupPrefix}{pinnedPrefix}(d.document_date IS NULL), " +
                $"d.document_date {direction}, d.imported_at_utc DESC, d.id DESC",
            DocumentSortField.FileSize =>
                $"ORDER BY {groupPrefix}{pinnedPrefix}d.file_size_bytes {direction}, d.imported_at_utc DESC, d.id DESC",
            DocumentSortField.Title =>
                $"ORDER BY {groupPrefix}{pinnedPrefix}d.title COLLATE NOCASE {direction}, " +
                $"d.imported_at_utc DESC, d.id DESC",
            _ =>
                $"ORDER BY {groupPrefix}{pinnedPrefix}d.imported_at_utc DESC, d.id DESC",
        };
    }
}
