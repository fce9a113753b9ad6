using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Infrastructure.Database;

/// <summary>
/// Provides access to a SQLite database opened in read/write mode. The on-disk file is
/// created on first run if it does not already exist. Connections must be disposed after
/// use; pooling is enabled to reduce per-call overhead for hot paths.
/// </summary>
public sealed class SqliteConnectionFactory
{
    /// <summary>
    /// The gate is per factory instance, so it serializes writers only among callers that share
    /// this factory; a second factory on the same file has its own gate.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// busy_timeout is a per-connection setting, so it must be reapplied on every connection; 5000
    /// makes a locked database wait up to 5 seconds before reporting busy.
    /// </summary>
    private const string BusyTimeoutPragma = "PRAGMA busy_timeout=5000;";

    /// <summary>
    /// Builds a factory bound to the given database file path.
    /// </summary>
    /// <param name="databaseFilePath">Absolute or working-directory-relative path to the .db file.</param>
    public SqliteConnectionFactory(string databaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
        {
            throw new ArgumentException("Database file path must be provided.", nameof(databaseFilePath));
        }

        DatabaseFilePath = databaseFilePath;

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = true,
        };

        ConnectionString = builder.ToString();
    }

    /// <summary>
    /// Connection string used by the factory.
    /// </summary>
    public string ConnectionString { get; }

    /// <summary>
    /// Absolute or working-directory-relative path to the .db file. Exposed so callers that
    /// need the file path — most notably <see cref="SqliteMigrator"/>'s pre-upgrade backup —
    /// do not have to derive it separately from the connection string.
    /// </summary>
    public string DatabaseFilePath { get; }

    /// <summary>
    /// Acquires the sole write gate for the SQLite database. SQLite permits only
    /// one writer at a time; running two write batches concurrently would contend on the
    /// database's lock and turn a fast write into multi-second busy-waits. The returned
    /// <see cref="IDisposable"/> must be used with <c>using</c> (or equivalent), and the
    /// caller must keep the write work inside the <c>using</c> scope so the gate remains held
    /// for the entire write transaction.
    /// </summary>
    public async Task<IDisposable> AcquireWriteAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation fires while waiting, WaitAsync throws and no releaser is returned, so
        // there is nothing to dispose and the gate count is unchanged.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new WriteLockReleaser(_writeGate);
    }

    /// <summary>
    /// Opens and configures a new SQLite connection. Caller owns disposal.
    /// </summary>
    public SqliteConnection Open()
    {
        SqliteConnection connection = new(ConnectionString);
        try
        {
            connection.Open();
            ApplyConnectionPragmas(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return connection;
    }

    /// <summary>
    /// Async variant of <see cref="Open"/>.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = new(ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ApplyConnectionPragmasAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return connection;
    }

    private static void ApplyConnectionPragmas(SqliteConnection connection)
    {
        SqliteCommand command = connection.CreateCommand();
        try
        {
            command.CommandText = BusyTimeoutPragma;
            command.ExecuteNonQuery();
        }
        finally
        {
            command.Dispose();
        }
    }

    private static async Task ApplyConnectionPragmasAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        try
        {
            command.CommandText = BusyTimeoutPragma;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    /// <summary>
    /// Releases the write gate when disposed. Hidden class so the public API surface stays
    /// minimal — callers only ever interact with <see cref="IDisposable"/>.
    /// </summary>
    private sealed class WriteLockReleaser : IDisposable
    {
        private SemaphoreSlim? _gate;

        public WriteLockReleaser(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Exchange with null makes Dispose idempotent: a second Dispose finds null and never
            // releases the semaphore twice, which would exceed maxCount 1 and throw.
            SemaphoreSlim? gate = Interlocked.Exchange(ref _gate, null);
            gate?.Release();
        }
    }
}
