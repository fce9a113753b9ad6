/*
 * Reads content objects by hex hash from the file LocalArchivePaths maps each hash to; OpenRead
 * allows other readers and throws when the file is absent.
 */
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

public sealed class LocalContentReader : IContentReader
{
    private readonly LocalArchivePaths _paths;

    public LocalContentReader(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public bool Exists(string hashHex)
    {
        return File.Exists(_paths.ContentObjectFile(hashHex));
    }

    public Stream OpenRead(string hashHex)
    {
        return new FileStream(_paths.ContentObjectFile(hashHex), FileMode.Open, FileAccess.Read, FileShare.Read);
    }
}
