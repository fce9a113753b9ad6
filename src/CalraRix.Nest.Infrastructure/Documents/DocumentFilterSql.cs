using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Shared SQL filter fragments/binders for document search predicates, so the
/// page query and total count can never drift apart.
/// </summary>
internal static class DocumentFilterSql
{
    /// <summary>
    /// SQL subquery that selects rows whose <c>content_hash</c> appears in more than one document.
    /// </summary>
    public const string DuplicateContentHashSubquery =
        "content_hash IN (SELECT content_hash FROM documents GROUP BY content_hash HAVING COUNT(*) > 1)";

    /// <summary>
    /// Returns parameter-bound WHERE fragments and a binder for the given filters.
    /// Every filter defaults to the no-op state, so existing behaviour is unchanged.
    /// The optional <paramref name="collectionId"/> restricts results to documents
    /// that are members of the supplied collection.
    /// </summary>
    public static (IReadOnlyList<string> Conditions, Action<SqliteCommand> Bind) Build(
        bool needsReviewOnly,
        IReadOnlyCollection<FileKind> kinds,
        DocumentCategory? category,
        bool duplicatesOnly = false,
        GroupId? collectionId = null)
    {
        var conditions = new List<string>(5);
        var binders = new List<Action<SqliteCommand>>(3);

        if (collectionId is { } cid)
        {
            // The collection id is bound as a hyphenated "D" GUID string, so the stored group_id
            // must use the same text form or nothing matches.
            conditions.Add("d.id IN (SELECT document_id FROM document_groups WHERE group_id = $collectionId)");
            binders.Add(cmd => cmd.Parameters.AddWithValue("$collectionId", cid.Value.ToString("D")));
        }

        if (needsReviewOnly)
        {
            // Activates the dormant idx_documents_needs_review partial index.
            conditions.Add("d.needs_review = 1");
        }

        if (duplicatesOnly)
        {
            // The subquery scans documents without the d alias; prefixing only the leading column
            // keeps it bound to the outer row.
            conditions.Add("d." + DuplicateContentHashSubquery);
        }

        // A null or empty kinds set adds no condition, meaning all kinds, never "no kinds".
        if (kinds is not null && kinds.Count > 0)
        {
            // Parameterised IN-list on the persisted file_kind column.
            var names = kinds
                .Select((_, i) => "$kind" + i)
                .ToArray();
            conditions.Add("d.file_kind IN (" + string.Join(", ", names) + ")");
            // Snapshot taken so the binder pairs $kind0..$kindN with the same order the names were
            // built from, e.g. two kinds give "$kind0, $kind1".
            var kindList = kinds.ToArray();
            binders.Add(cmd =>
            {
                for (var i = 0; i < kindList.Length; i++)
                {
                    // Kinds are stored by enum name, so renaming a FileKind member breaks matching
                    // against existing rows.
                    cmd.Parameters.AddWithValue(names[i], kindList[i].ToString());
                }
            });
        }

        if (category is { } cat)
        {
            conditions.Add("d.document_category_id = $category");
            // Bound as the enum's integer value; renumbering DocumentCategory would change which
            // rows match.
            binders.Add(cmd => cmd.Parameters.AddWithValue("$category", (int)cat));
        }

        // One combined binder runs every filter's bindings, so a command built from these
        // conditions gets all its parameters at once.
        return (conditions, cmd =>
        {
            foreach (var bind in binders)
            {
                bind(cmd);
            }
        });
    }
}
