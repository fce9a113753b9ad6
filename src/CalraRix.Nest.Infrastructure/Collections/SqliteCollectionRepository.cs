/*
 * Stores collections and their document memberships in SQLite through the connection factory.
 * Collection ids are bound as "D" GUID text, and document ids through DocumentId.ToString(), which
 * is the same form. Create and rename go through WriteNameAsync, which turns a constraint failure
 * into DuplicateCollectionNameException. Both reads return rows through ReadCollection, ordered by
 * name ignoring case and then by id.
 */
using CalraRix.Nest.Application.Collections;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;
using CalraRix.Nest.Infrastructure.Database;
using CalraRix.Nest.Infrastructure.Documents;
using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Collections;

/// <summary>
/// Collections in nest.db; membership rows live in <c>document_groups</c>, keyed by the collection
/// id in its "D" GUID text, the form <see cref="DocumentFilterSql"/> binds.
/// </summary>
public sealed class SqliteCollectionRepository : ICollectionRepository
{
    /// <summary>SQLITE_CONSTRAINT: here, the UNIQUE name.</summary>
    private const int ConstraintViolation = 19;

    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteCollectionRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// The id breaks ties between names that differ only in case, giving a stable order.
    /// </summary>
    public Task<IReadOnlyList<Collection>> ListCollectionsAsync(CancellationToken cancellationToken = default) =>
        _connectionFactory.QueryAsync(
            "SELECT id, name FROM collections ORDER BY name COLLATE NOCASE, id;",
            _ => { },
            ReadCollection,
            cancellationToken);

    public async Task<Collection> CreateAsync(string name, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        // A null, empty or blank name throws before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The id is made here, so the returned collection matches the inserted row without reading
        // it back.
        var collection = new Collection(new GroupId(Guid.NewGuid()), name);
        // Both timestamps get the same $now value on insert.
        await WriteNameAsync(
            "INSERT INTO collections (id, name, created_at_utc, updated_at_utc) VALUES ($id, $name, $now, $now);",
            collection.Id, collection.Name, nowUtc, cancellationToken).ConfigureAwait(false);
        return collection;
    }

    public Task RenameAsync(GroupId id, string newName, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        // Rename applies the same blank-name rule as create.
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        return WriteNameAsync(
            "UPDATE collections SET name = $name, updated_at_utc = $now WHERE id = $id;",
            id, newName, nowUtc, cancellationToken);
    }

    public Task DeleteAsync(GroupId id, CancellationToken cancellationToken = default) =>
        // Membership rows follow through ON DELETE CASCADE.
        _connectionFactory.WriteAsync(
            "DELETE FROM collections WHERE id = $id;",
            command => command.Parameters.AddWithValue("$id", id.Value.ToString("D")),
            cancellationToken);

    public Task AddMembershipAsync(DocumentId documentId, GroupId groupId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default) =>
        // Assigning a document that is already a member changes nothing rather than failing.
        _connectionFactory.WriteAsync(
            "INSERT OR IGNORE INTO document_groups (group_id, document_id, added_at_utc) VALUES ($groupId, $documentId, $now);",
            command =>
            {
                // This uses the same "D" text as the collection's own id column, so the membership
                // row matches collections.id.
                command.Parameters.AddWithValue("$groupId", groupId.Value.ToString("D"));
                command.Parameters.AddWithValue("$documentId", documentId.ToString());
                // Timestamps are written in SqliteDocumentRepository's format, the same one the
                // collection rows use.
                command.Parameters.AddWithValue("$now", SqliteDocumentRepository.FormatUtc(nowUtc));
            },
            cancellationToken);

    public Task RemoveMembershipAsync(DocumentId documentId, GroupId groupId, CancellationToken cancellationToken = default) =>
        _connectionFactory.WriteAsync(
            "DELETE FROM document_groups WHERE group_id = $groupId AND document_id = $documentId;",
            command =>
            {
                command.Parameters.AddWithValue("$groupId", groupId.Value.ToString("D"));
                command.Parameters.AddWithValue("$documentId", documentId.ToString());
            },
            cancellationToken);

    /// <summary>
    /// The join returns only collections that have a membership row for this document. A document
    /// in no collection gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<Collection>> GetCollectionsForDocumentAsync(DocumentId documentId, CancellationToken cancellationToken = default) =>
        _connectionFactory.QueryAsync(
            """
            SELECT c.id, c.name FROM collections c JOIN document_groups g ON g.group_id = c.id
            WHERE g.document_id = $documentId ORDER BY c.name COLLATE NOCASE, c.id;
            """,
            command => command.Parameters.AddWithValue("$documentId", documentId.ToString()),
            ReadCollection,
            cancellationToken);

    /// <summary>
    /// The SQL must bind $id, $name and $now. Create uses all three; rename uses $id to find the
    /// row.
    /// </summary>
    private async Task WriteNameAsync(string sql, GroupId id, string name, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        try
        {
            await _connectionFactory.WriteAsync(
                sql,
                command =>
                {
                    command.Parameters.AddWithValue("$id", id.Value.ToString("D"));
                    command.Parameters.AddWithValue("$name", name);
                    command.Parameters.AddWithValue("$now", SqliteDocumentRepository.FormatUtc(nowUtc));
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == ConstraintViolation)
        {
            throw new DuplicateCollectionNameException(name);
        }
    }

    /// <summary>
    /// Column 0 must be the id and column 1 the name, the order both queries select them in.
    /// </summary>
    private static Collection ReadCollection(SqliteDataReader reader) =>
        new(new GroupId(Guid.Parse(reader.GetString(0))), reader.GetString(1));
}
