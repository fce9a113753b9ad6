/*
 * Reads and writes an archive's metadata on disk, with every location taken from LocalArchivePaths
 * built from the archive root: the archive descriptor, each job's job.json, and each snapshot's
 * manifest.json and manifest.hash. Job and snapshot lists come from directory names, keeping only
 * those that pass ArchiveIdentifier.IsValid, and a snapshot counts as committed only once its
 * manifest.json exists. HasCommittedContent and ContainsForeignData use those lists to decide
 * whether a folder already holds archive data or holds someone else's files. A missing file makes
 * a reader return null rather than throw.
 */
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed partial class LocalArchiveStore : IArchiveMetadataStore
{
    /// <summary>
    /// Built once from the root string; the other local store classes build their own from the same
    /// root, so they agree on layout only through LocalArchivePaths.
    /// </summary>
    private readonly LocalArchivePaths _paths;

    public LocalArchiveStore(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    private static string JobDescriptorPath(LocalArchivePaths paths, string jobId)
    {
        return Path.Combine(paths.JobDirectory(jobId), "job.json");
    }

    public void WriteJobDescriptor(JobDescriptor descriptor)
    {
        // The target folder comes from descriptor.Id, and the write goes through AtomicFile rather
        // than writing job.json in place.
        AtomicFile.WriteAllBytes(JobDescriptorPath(_paths, descriptor.Id), ArchiveJson.SerializeToUtf8Bytes(descriptor));
    }

    public JobDescriptor? ReadJobDescriptor(string jobId)
    {
        var path = JobDescriptorPath(_paths, jobId);
        // Only absence becomes null here; an exception from reading or deserializing the file is
        // not caught and reaches the caller, unlike in ReadManifestHash.
        if (!File.Exists(path))
        {
            return null;
        }

        var descriptor = ArchiveJson.Deserialize<JobDescriptor>(File.ReadAllBytes(path));
        // The logical identity is the folder, not the persisted field: a descriptor that
        // disagrees with its own folder is an inconsistency to heal, never a reason to vanish.
        return descriptor is null || string.Equals(descriptor.Id, jobId, StringComparison.Ordinal)
            ? descriptor
            : descriptor with { Id = jobId };
    }

    public ArchiveDescriptor? ReadDescriptor()
    {
        return File.Exists(_paths.DescriptorFile)
            ? ArchiveJson.Deserialize<ArchiveDescriptor>(File.ReadAllBytes(_paths.DescriptorFile))
            : null;
    }

    public bool HasCommittedContent()
    {
        // "Committed" means a snapshot with a manifest. A body-only crash leaves
        // empty jobs/{job}/snapshots and an empty objects root; that is not data a user could
        // ever lose, so it must not veto a subsequent fresh archive at the same path.
        foreach (var jobId in ListJobDirectoryIds())
        {
            // One committed snapshot in any valid job folder is enough: a job with three snapshot
            // folders, one of which has manifest.json, returns true at once.
            if (ListCommittedSnapshotIds(jobId).Count > 0)
            {
                return true;
            }
        }

        // Reached only when no job has a committed snapshot; any entry under the objects root,
        // file or folder, still counts as committed content.
        return Directory.Exists(_paths.ObjectsRoot) && Directory.GetFileSystemEntries(_paths.ObjectsRoot).Length > 0;
    }

    public bool ContainsForeignData()
    {
        if (!Directory.Exists(_paths.ArchiveRoot))
        {
            return false;
        }

        if (File.Exists(_paths.DescriptorFile) || ListJobIds().Count > 0)
        {
            return false; // genuine or recognisable: nothing to guard against
        }

        // Each remaining entry must be recognised by IsGuardCatalogCache or IsGuardLockFile; the
        // first entry that is neither, such as a stray text file, makes the folder foreign.
        foreach (var entry in Directory.EnumerateFileSystemEntries(_paths.ArchiveRoot))
        {
            if (IsGuardCatalogCache(entry) || IsGuardLockFile(entry))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private bool IsGuardCatalogCache(string entryPath)
    {
        var databaseFileName = Path.GetFileName(_paths.CatalogFile);
        var expectedDirectory = Path.GetDirectoryName(_paths.CatalogFile);
        // The entry must be a directory whose full path, with any trailing separator trimmed and
        // compared case-insensitively, equals the catalog file's parent directory.
        if (!Directory.Exists(entryPath) ||
            !string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(entryPath)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedDirectory!)),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The catalog directory is Guard's own; its contents must be wholly Guard's.
        var guardFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            databaseFileName,
            databaseFileName + "-wal",
            databaseFileName + "-shm",
            databaseFileName + "-journal",
        };

        var catalogPresent = false;
        foreach (var file in Directory.EnumerateFileSystemEntries(entryPath))
        {
            var name = Path.GetFileName(file);
            // A subdirectory is never one of the database files, so it disqualifies the whole
            // entry.
            if (Directory.Exists(file))
            {
                return false;
            }

            if (!guardFiles.Contains(name))
            {
                // Not a Guard catalog file: the entry is the user's own `catalog/` folder and
                // must not be overwritten any more than `.calrarix-guard/` may be.
                return false;
            }

            if (string.Equals(name, databaseFileName, StringComparison.OrdinalIgnoreCase))
            {
                catalogPresent = true;
            }
        }

        // An empty directory, or one holding only the -wal, -shm or -journal companions without
        // the database file itself, is not recognised.
        return catalogPresent;
    }

    public IReadOnlyList<string> ListJobIds()
    {
        var result = new List<string>();
        foreach (var directory in JobDirectories())
        {
            // Only folders containing job.json are listed; ListJobDirectoryIds below also returns
            // folders without it, such as a job folder holding only an empty snapshots directory.
            if (File.Exists(Path.Combine(directory, "job.json")))
            {
                result.Add(Path.GetFileName(directory)!);
            }
        }

        return result;
    }

    public IReadOnlyList<string> ListJobDirectoryIds()
    {
        var result = new List<string>();
        foreach (var directory in JobDirectories())
        {
            result.Add(Path.GetFileName(directory)!);
        }

        return result;
    }

    private IEnumerable<string> JobDirectories()
    {
        if (!Directory.Exists(_paths.JobsRoot))
        {
            yield break;
        }

        foreach (var directory in Directory.GetDirectories(_paths.JobsRoot))
        {
            // Folder names that fail ArchiveIdentifier.IsValid are skipped in both job lists, and
            // a missing jobs root yields an empty sequence.
            if (ArchiveIdentifier.IsValid(Path.GetFileName(directory)))
            {
                yield return directory;
            }
        }
    }

    public void DeleteJobData(string jobId)
    {
        var directory = _paths.JobDirectory(jobId);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    public IReadOnlyList<string> ListCommittedSnapshotIds(string jobId)
    {
        var snapshotsRoot = _paths.SnapshotsRoot(jobId);
        if (!Directory.Exists(snapshotsRoot))
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        foreach (var snapshotDirectory in Directory.GetDirectories(snapshotsRoot))
        {
            var snapshotId = Path.GetFileName(snapshotDirectory)!;
            // A folder without manifest.json, or with an invalid name, is not a committed snapshot
            // and is left out.
            if (ArchiveIdentifier.IsValid(snapshotId) && File.Exists(Path.Combine(snapshotDirectory, "manifest.json")))
            {
                result.Add(snapshotId);
            }
        }

        return result;
    }

    public SnapshotManifest? ReadManifest(string jobId, string snapshotId)
    {
        var bytes = ReadManifestBytes(jobId, snapshotId);
        return bytes is null ? null : ManifestSerializer.Deserialize(bytes);
    }

    public byte[]? ReadManifestBytes(string jobId, string snapshotId)
    {
        var file = Path.Combine(_paths.SnapshotDirectory(jobId, snapshotId), "manifest.json");
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    public ManifestHashFile? ReadManifestHash(string jobId, string snapshotId)
    {
        var file = Path.Combine(_paths.SnapshotDirectory(jobId, snapshotId), "manifest.hash");
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            return ArchiveJson.Deserialize<ManifestHashFile>(File.ReadAllBytes(file));
        }
        catch (Exception)
        {
            // Corruption-as-absence: a manifest.hash the current format cannot read is treated
            // exactly as a missing one.
            return null;
        }
    }
}
