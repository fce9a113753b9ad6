/*
 * Stores string values by key in the SQLite app_state table, one row per key. Reads open a
 * connection and query it directly, while writes first take the factory's write lock and then
 * upsert the row. Each call opens its own connection and disposes it before returning.
 */
using CalraRix.Nest.Application;

namespace CalraRix.Nest.Infrastructure.Database;

public sealed class AppStateStore : IAppStateStore
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public AppStateStore(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM app_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when no row matches, and the as-cast also turns a DBNull
        // or non-text value into null, so callers see only a string or null.
        return value as string;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // The lock is acquired before the connection opens and released only when the method
        // returns, so the whole upsert runs while holding it.
        using var writeLock = await _connectionFactory.AcquireWriteAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A second Set for an existing key hits the conflict clause and overwrites that row's
        // value, so repeated writes never add duplicate rows.
        command.CommandText =
            """
            INSERT INTO app_state (key, value) VALUES ($key, $value)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
