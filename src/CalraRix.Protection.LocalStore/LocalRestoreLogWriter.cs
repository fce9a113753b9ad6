/*
 * Records each restore as a JSON file named after its RestoreId in the job's restore-log
 * directory, creating the directory first; a repeated RestoreId overwrites the earlier file.
 */
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalRestoreLogWriter : IRestoreLogWriter
{
    private readonly LocalArchivePaths _paths;

    public LocalRestoreLogWriter(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public void Write(string jobId, RestoreLogEntry entry)
    {
        var directory = _paths.RestoreLogDirectory(jobId);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, entry.RestoreId + ".json"), ArchiveJson.SerializeToUtf8Bytes(entry));
    }
}
