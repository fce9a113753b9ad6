/*
 * Each helper takes SQL, a bind callback that adds parameters and, for queries, a row mapper.
 * WriteAsync returns nothing, ScalarIntAsync converts the first column of the first row, and
 * QueryAsync returns every row as a list.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Database;

/// <summary>
/// One-statement helpers over <see cref="SqliteConnectionFactory"/>: a connection per call, and
/// writes inside the factory's write gate and a transaction.
/// </summary>
internal static class SqliteCommandExtensions
{
    public static async Task WriteAsync(this SqliteConnectionFactory connectionFactory, string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        // The lock is taken before the connection is opened and, by using-disposal order, released
        // only after the transaction and connection are disposed; if execution or commit throws,
        // disposing the uncommitted transaction rolls it back.
        using var writeLock = await connectionFactory.AcquireWriteAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        bind(command);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> ScalarIntAsync(this SqliteConnectionFactory connectionFactory, string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        // SQLite returns integers as long; Convert narrows them and throws OverflowException for a
        // value outside int range.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    public static async Task<IReadOnlyList<T>> QueryAsync<T>(
        this SqliteConnectionFactory connectionFactory, string sql, Action<SqliteCommand> bind, Func<SqliteDataReader, T> read, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        var rows = new List<T>();
        // All rows are read before the reader and connection close, so read must copy values out
        // of the reader rather than keep a reference to it.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(read(reader));
        }

        return rows;
    }
}
