using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Database;

/// <summary>
/// Versioned, idempotent SQLite migrator. On startup it executes any pending versions in
/// order. Each migration runs inside its own transaction so failures leave the schema in a
/// known state and can be retried safely.
/// </summary>
public sealed class SqliteMigrator
{
    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly IReadOnlyList<SchemaMigration> _migrations;

    /// <summary>
    /// Builds a migrator over the supplied migration list.
    /// </summary>
    internal SqliteMigrator(
        SqliteConnectionFactory connectionFactory,
        IReadOnlyList<SchemaMigration> migrations)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _migrations = migrations ?? throw new ArgumentNullException(nameof(migrations));
    }

    /// <summary>
    /// Public constructor — binds the migrator to the production <see cref="SchemaMigrations.All"/>
    /// list.
    /// </summary>
    public SqliteMigrator(SqliteConnectionFactory connectionFactory)
        : this(connectionFactory, SchemaMigrations.All)
    {
    }

    /// <summary>
    /// Applies all migrations to the configured database and records each applied version
    /// in the <c>schema_version</c> table.
    /// </summary>
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _connectionFactory
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);

        // journal_mode=WAL is persisted in the database file, so setting it once here applies to
        // later connections as well.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
        await EnsureSchemaVersionTableAsync(connection, cancellationToken).ConfigureAwait(false);

        int current = await GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        // An empty migration list gives 0, so any database with a recorded version then counts as
        // too new.
        int maxAvailable = _migrations.Count == 0 ? 0 : _migrations.Max(m => m.Version);
        // A database stamped by a newer build is refused before any pending work or backup, rather
        // than run against a schema this build does not know.
        if (current > maxAvailable)
        {
            throw new DatabaseTooNewException(current, maxAvailable);
        }

        // Only versions above the highest recorded one run; a listed version at or below it is
        // skipped even if it was never recorded, so gaps are never filled in.
        List<SchemaMigration> pending = _migrations
            .Where(m => m.Version > current)
            .OrderBy(m => m.Version)
            .ToList();

        // If this database already has applied migrations (an upgrade, not a first run) and
        // has at least one pending one, write a pre-upgrade backup first. A first run
        // (current == 0) has nothing to lose, so no backup is taken.
        if (current > 0 && pending.Count > 0)
        {
            await BackupBeforeUpgradeAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        foreach (SchemaMigration migration in pending)
        {
            await ApplyAsync(connection, migration, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task BackupBeforeUpgradeAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // VACUUM INTO writes a consistent single-file snapshot of the database, including
        // data still held in the WAL file. Backup failures are swallowed so they never mask
        // the migration that follows.
        string sourcePath = _connectionFactory.DatabaseFilePath;
        if (string.IsNullOrEmpty(sourcePath))
        {
            return;
        }

        // For example, nest.db gives nest.db.pre-upgrade.bak; each upgrade replaces the previous
        // backup, so only the most recent one is kept.
        string backupPath = sourcePath + ".pre-upgrade.bak";

        try
        {
            if (File.Exists(backupPath))
            {
                // VACUUM INTO refuses to overwrite an existing file, so remove any earlier backup.
                File.Delete(backupPath);
            }

            // Single quotes are doubled because the path is spliced into SQL text, where an
            // unescaped quote would end the literal early.
            string escaped = backupPath.Replace("'", "''");
            await ExecuteAsync(connection, $"VACUUM INTO '{escaped}';", cancellationToken).ConfigureAwait(false);
        }
#pragma warning disable CA1031 // best-effort pre-upgrade backup must never mask the primary migration failure
        catch
        {
            // Best-effort: the migration proceeds (or fails on its own) regardless.
        }
#pragma warning restore CA1031
    }

    private static async Task EnsureSchemaVersionTableAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        const string ddl = "CREATE TABLE IF NOT EXISTS schema_version (\n    version          INTEGER NOT NULL PRIMARY KEY,\n    description      TEXT NOT NULL,\n    applied_at_utc   TEXT NOT NULL\n);";
        await ExecuteAsync(connection, ddl, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> GetCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        try
        {
            // With no rows MAX returns NULL, which COALESCE turns into 0, the value treated as a
            // first run.
            command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;";
            object? result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return Convert.ToInt32(result);
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    private static async Task ApplyAsync(SqliteConnection connection, SchemaMigration migration, CancellationToken cancellationToken)
    {
        // A failure in either step below leaves the transaction uncommitted, and disposing it
        // rolls back, so the schema change and its version row are stored together or not at all.
        SqliteTransaction transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            SqliteCommand schemaCommand = connection.CreateCommand();
            try
            {
                schemaCommand.Transaction = transaction;
                schemaCommand.CommandText = migration.Sql;
                await schemaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await schemaCommand.DisposeAsync();
            }

            schemaCommand = connection.CreateCommand();
            try
            {
                schemaCommand.Transaction = transaction;
                schemaCommand.CommandText =
                    "INSERT INTO schema_version (version, description, applied_at_utc)\nVALUES ($version, $description, $appliedAt);";
                schemaCommand.Parameters.AddWithValue("$version", migration.Version);
                schemaCommand.Parameters.AddWithValue("$description", migration.Description);
                // The round-trip "O" format stores the UTC time as ISO 8601 text with a +00:00
                // offset, matching the TEXT column.
                schemaCommand.Parameters.AddWithValue("$appliedAt", DateTimeOffset.UtcNow.ToString("O"));
                await schemaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await schemaCommand.DisposeAsync();
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        try
        {
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await command.DisposeAsync();
        }
    }
}
