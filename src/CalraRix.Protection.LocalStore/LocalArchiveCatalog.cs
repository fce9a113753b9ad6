using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;
using Microsoft.Data.Sqlite;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// The archive's auxiliary SQLite catalog at catalog/catalog.db: jobs and snapshots as JSON
/// documents keyed by id. It only speeds up listing; <see cref="Rebuild"/> recreates it from the
/// archive folders whenever it is lost or disagrees with them.
/// </summary>
public sealed class LocalArchiveCatalog : IArchiveCatalog
{
    private readonly SqliteConnection _connection;
    private SqliteTransaction? _transaction;

    public LocalArchiveCatalog(string archiveRoot)
    {
        var catalogFile = new LocalArchivePaths(archiveRoot).CatalogFile;
        Directory.CreateDirectory(Path.GetDirectoryName(catalogFile)!);
        // No pooling, so a catalog file deleted and recreated is never served by an old handle.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = catalogFile, Pooling = false }.ToString());
        _connection.Open();
    }

    /// <summary>
    /// Must run before any other member, since none of them creates the tables.
    /// </summary>
    public void EnsureCreated()
    {
        Execute("CREATE TABLE IF NOT EXISTS jobs (id TEXT PRIMARY KEY, document TEXT NOT NULL);\n" +
                "CREATE TABLE IF NOT EXISTS snapshots (job_id TEXT NOT NULL, id TEXT NOT NULL, created_utc TEXT NOT NULL, " +
                "document TEXT NOT NULL, PRIMARY KEY (job_id, id));");
    }

    public void UpsertJob(ProtectionJob job)
    {
        Execute("INSERT INTO jobs (id, document) VALUES ($id, $document)\nON CONFLICT (id) DO UPDATE SET document = excluded.document;",
            ("$id", job.Id), ("$document", ArchiveJson.Serialize(job)));
    }

    public ProtectionJob? GetJob(string jobId)
    {
        return Query<ProtectionJob>("SELECT document FROM jobs WHERE id = $id;", ("$id", jobId)).FirstOrDefault();
    }

    public IReadOnlyList<ProtectionJob> ListJobs()
    {
        return Query<ProtectionJob>("SELECT document FROM jobs ORDER BY id;");
    }

    /// <summary>
    /// The job's snapshot rows go with it.
    /// </summary>
    public void DeleteJob(string jobId)
    {
        Execute("DELETE FROM snapshots WHERE job_id = $id;\nDELETE FROM jobs WHERE id = $id;", ("$id", jobId));
    }

    public void UpsertSnapshot(Snapshot snapshot)
    {
        Execute("INSERT INTO snapshots (job_id, id, created_utc, document) VALUES ($jobId, $id, $createdUtc, $document)\n" +
                "ON CONFLICT (job_id, id) DO UPDATE SET created_utc = excluded.created_utc, document = excluded.document;",
            ("$jobId", snapshot.JobId), ("$id", snapshot.Id), ("$createdUtc", snapshot.CreatedUtc.ToString("O")),
            ("$document", ArchiveJson.Serialize(snapshot)));
    }

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<Snapshot> ListSnapshots(string jobId)
    {
        return Query<Snapshot>("SELECT document FROM snapshots WHERE job_id = $jobId ORDER BY created_utc, id;", ("$jobId", jobId));
    }

    /// <summary>
    /// Replaces every row, in one transaction, with the jobs that have a job.json and their
    /// committed snapshots.
    /// </summary>
    public void Rebuild(IArchiveMetadataStore archive)
    {
        EnsureCreated();
        _transaction = _connection.BeginTransaction();
        try
        {
            Execute("DELETE FROM snapshots;\nDELETE FROM jobs;");
            foreach (var jobId in archive.ListJobIds())
            {
                var descriptor = archive.ReadJobDescriptor(jobId);
                if (descriptor is null)
                {
                    continue;
                }

                UpsertJob(CatalogMapping.ToJob(descriptor));
                foreach (var snapshotId in archive.ListCommittedSnapshotIds(jobId))
                {
                    var manifest = archive.ReadManifest(jobId, snapshotId);
                    if (manifest is not null)
                    {
                        UpsertSnapshot(CatalogMapping.ToSnapshot(manifest, jobId, snapshotId));
                    }
                }
            }

            _transaction.Commit();
        }
        finally
        {
            _transaction.Dispose();
            _transaction = null;
        }
    }

    public void Dispose() => _connection.Dispose();

    private SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read())
        {
            result.Add(ArchiveJson.Deserialize<T>(reader.GetString(0)));
        }

        return result;
    }
}
