/*
 * Saves and loads verification results as JSON, one file per job and snapshot, at paths resolved
 * through LocalArchivePaths from the archive root.
 */
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.Core.Verification;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalVerificationStore : IVerificationStore
{
    private readonly LocalArchivePaths _paths;

    public LocalVerificationStore(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public void WriteResult(string jobId, VerificationResult result)
    {
        Directory.CreateDirectory(_paths.VerifyDirectory(jobId));
        // WriteAllBytes replaces any existing file, so writing again for the same snapshot
        // overwrites the earlier result.
        File.WriteAllBytes(_paths.VerifyFile(jobId, result.SnapshotId),
            ArchiveJson.SerializeToUtf8Bytes(result));
    }

    public VerificationResult? ReadResult(string jobId, string snapshotId)
    {
        var path = _paths.VerifyFile(jobId, snapshotId);
        // A missing file means no result was recorded, reported as null instead of an exception.
        if (!File.Exists(path))
        {
            return null;
        }

        return ArchiveJson.Deserialize<VerificationResult>(File.ReadAllBytes(path));
    }
}
