/*
 * Starts snapshot write sessions on a local archive. BeginSnapshot takes the archive lock, creates
 * the archive on first use, clears leftover temp directories and gives a fresh, empty workspace to
 * LocalSnapshotWriteSession, which receives the held lock; on any failure before that, the lock is
 * released.
 */
using CalraRix.Protection.Core;
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalSnapshotStore : ISnapshotStore
{
    private readonly LocalArchivePaths _paths;
    private readonly string _createdBy;
    private readonly string _createdByVersion;
    /// <summary>
    /// Acquired once per BeginSnapshot; the returned session is handed the held lock.
    /// </summary>
    private readonly IArchiveLock _archiveLock;

    public LocalSnapshotStore(
        string archiveRoot,
        string createdBy = "CalraRix.Protection",
        string createdByVersion = ProtectionEngine.Version,
        IArchiveLock? archiveLock = null)
    {
        _paths = new LocalArchivePaths(archiveRoot);
        _createdBy = createdBy;
        _createdByVersion = createdByVersion;
        // A caller may pass a lock it shares; otherwise the store takes its own.
        _archiveLock = archiveLock ?? new LocalArchiveLock(archiveRoot);
    }

    public ISnapshotWriteSession BeginSnapshot(string snapshotId)
    {
        if (string.IsNullOrWhiteSpace(snapshotId))
        {
            throw new ArgumentException("Snapshot id must be provided.", nameof(snapshotId));
        }

        var heldLock = _archiveLock.Acquire();
        try
        {
            EnsureInitialized();
            CleanAbandonedTemp();
            var workspace = _paths.TempSnapshotWorkspace(snapshotId);
            // A leftover workspace for this snapshot id is removed so the session always starts
            // from an empty directory.
            if (Directory.Exists(workspace))
            {
                Directory.Delete(workspace, recursive: true);
            }

            Directory.CreateDirectory(workspace);
            return new LocalSnapshotWriteSession(_paths, snapshotId, workspace, heldLock);
        }
        catch
        {
            heldLock.Dispose();
            throw;
        }
    }

    private void CleanAbandonedTemp()
    {
        if (!Directory.Exists(_paths.TempRoot))
        {
            return;
        }

        foreach (var directory in Directory.GetDirectories(_paths.TempRoot))
        {
            try
            {
                // Failures are ignored per directory, so one locked directory neither stops the
                // rest nor fails BeginSnapshot.
                Directory.Delete(directory, recursive: true);
            }
            catch
            {
                // A directory still in use cannot be removed now; a later pass retries.
            }
        }
    }

    private void EnsureInitialized()
    {
        Directory.CreateDirectory(_paths.ArchiveRoot);
        var archiveExisted = File.Exists(_paths.DescriptorFile);
        // Refusal comes before the objects, temp or catalog folders are made: a folder with
        // committed snapshots or objects but no descriptor throws, while empty leftovers that
        // HasCommittedContent ignores let a new archive start.
        if (!archiveExisted &&
            new LocalArchiveStore(_paths.ArchiveRoot).HasCommittedContent())
        {
            throw new DamagedArchiveException(
                "This Guard archive is damaged: it contains snapshots but its identity file " +
                "(guard-archive.json) is missing. Restore guard-archive.json from a backup before " +
                "capturing again, or remove and re-add the folder to start a new archive. Existing " +
                "snapshots can still be restored.");
        }

        Directory.CreateDirectory(_paths.ObjectsRoot);
        Directory.CreateDirectory(_paths.TempRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.CatalogFile)!);

        // A descriptor is written only when none existed, so an existing archive keeps its
        // ArchiveId; each new archive gets a fresh GUID and the local machine name.
        if (!archiveExisted)
        {
            var descriptor = new ArchiveDescriptor
            {
                Format = ArchiveFormat.FormatName,
                ArchiveFormatVersion = ArchiveFormat.ArchiveFormatVersion,
                ArchiveId = Guid.NewGuid().ToString(),
                CreatedBy = _createdBy,
                CreatedByVersion = _createdByVersion,
                CreatedUtc = DateTime.UtcNow,
                MachineHint = Environment.MachineName,
            };
            // Written last, after the directories exist, through AtomicFile.
            AtomicFile.WriteAllBytes(_paths.DescriptorFile, ArchiveJson.SerializeToUtf8Bytes(descriptor));
        }
    }
}
