/*
 * Carries out retention on disk: lists stored content objects with their sizes, deletes a
 * snapshot's folder and verify file, and moves unwanted objects into a trash directory that a
 * later purge removes.
 */
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalRetentionStore : IRetentionStore
{
    private readonly LocalArchivePaths _paths;

    public LocalRetentionStore(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public IReadOnlyList<StoredObject> ListObjects()
    {
        if (!Directory.Exists(_paths.ObjectsRoot))
        {
            return Array.Empty<StoredObject>();
        }

        var result = new List<StoredObject>();
        foreach (var file in Directory.EnumerateFiles(_paths.ObjectsRoot, "*.bin", SearchOption.AllDirectories))
        {
            // The hash is the file name without .bin, found at any depth under the objects root.
            var hash = Path.GetFileNameWithoutExtension(file);
            result.Add(new StoredObject(hash, new FileInfo(file).Length));
        }

        return result;
    }

    public void DeleteSnapshot(string jobId, string snapshotId)
    {
        var snapshotDirectory = _paths.SnapshotDirectory(jobId, snapshotId);
        if (Directory.Exists(snapshotDirectory))
        {
            Directory.Delete(snapshotDirectory, recursive: true);
        }

        var verify = _paths.VerifyFile(jobId, snapshotId);
        if (File.Exists(verify))
        {
            File.Delete(verify);
        }
    }

    public void QuarantineObject(string hash)
    {
        var source = _paths.ContentObjectFile(hash);
        // A missing object is skipped, so quarantining the same hash twice does not fail.
        if (!File.Exists(source))
        {
            return;
        }

        Directory.CreateDirectory(_paths.TrashDirectory);
        var destination = Path.Combine(_paths.TrashDirectory, hash + ".bin");
        // An earlier trashed copy of the same hash is removed first, because File.Move without
        // overwrite fails when the destination exists.
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }

        File.Move(source, destination);
    }

    public void PurgeQuarantine()
    {
        if (Directory.Exists(_paths.TrashDirectory))
        {
            Directory.Delete(_paths.TrashDirectory, recursive: true);
        }
    }
}
