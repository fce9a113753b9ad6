/*
 * Records each retention run as a JSON file named after its RetentionId in the job's retention-log
 * directory, creating the directory first; a repeated RetentionId overwrites the earlier file.
 */
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalRetentionLogWriter : IRetentionLogWriter
{
    private readonly LocalArchivePaths _paths;

    public LocalRetentionLogWriter(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public void Write(string jobId, RetentionLogEntry entry)
    {
        var directory = _paths.RetentionLogDirectory(jobId);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, entry.RetentionId + ".json"), ArchiveJson.SerializeToUtf8Bytes(entry));
    }
}
