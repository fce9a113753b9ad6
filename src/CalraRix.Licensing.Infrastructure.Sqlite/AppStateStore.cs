/*
 * Keeps one SQLite connection open for the object's lifetime and uses it to read and write string
 * values by key in the app_state table. The constructor creates the database folder and opens the
 * connection. EnsureCreated must run before GetAsync or SetAsync, since both assume the table
 * exists. Dispose closes the shared connection.
 */
using CalraRix.Licensing.Core;
using Microsoft.Data.Sqlite;

namespace CalraRix.Licensing.Infrastructure.Sqlite;

/// <summary>
/// Opens the application SQLite database, creates the app_state table if needed, and exposes key/value helpers for app metadata.
/// </summary>
public sealed class AppStateStore : IAppStateStore, IDisposable
{
    private readonly SqliteConnection _connection;

    public AppStateStore(string databaseFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        // Resolving the full path first means a bare file name still yields a directory to create.
        // Creating it lets SQLite create the database file on open.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFilePath))!);
        _connection = new SqliteConnection($"Data Source={databaseFilePath}");
        _connection.Open();
    }

    public void EnsureCreated()
    {
        using var command = _connection.CreateCommand();
        // Making key the primary key keeps one row per key, and IF NOT EXISTS makes repeated calls
        // harmless.
        command.CommandText = "CREATE TABLE IF NOT EXISTS app_state (key TEXT PRIMARY KEY, value TEXT);";
        command.ExecuteNonQuery();
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = "SELECT value FROM app_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalar yields null for a missing row and DBNull for a NULL value, and "as string"
        // maps both to null.
        return result as string;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var command = _connection.CreateCommand();
        // An upsert replaces the value of an existing key instead of failing on the primary-key
        // conflict.
        command.CommandText = "INSERT INTO app_state (key, value) VALUES ($key, $value)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _connection.Dispose();
}
