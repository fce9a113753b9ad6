using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// Cross-process archive lock over guard-archive.lock in the archive root: an exclusive lease
/// holds the file locked exclusively, a read lease holds it shared. Inside one process leases on
/// the same archive are counted, so a service holding the lock can call a store that takes it
/// again; another process trying to take it gets <see cref="ArchiveLockedException"/>.
/// </summary>
public sealed class LocalArchiveLock : IArchiveLock
{
    /// <summary>Open lock files of this process, keyed by lock file path.</summary>
    private static readonly Dictionary<string, Holder> Held = new(StringComparer.Ordinal);

    private readonly LocalArchivePaths _paths;

    public LocalArchiveLock(string archiveRoot)
    {
        _paths = new LocalArchivePaths(archiveRoot);
    }

    public IDisposable Acquire() => Take(exclusive: true);

    public IDisposable AcquireRead() => Take(exclusive: false);

    public bool HoldsExclusiveLease
    {
        get
        {
            lock (Held)
            {
                return Held.TryGetValue(_paths.LockFile, out var holder) && holder.Exclusive;
            }
        }
    }

    private IDisposable Take(bool exclusive)
    {
        var key = _paths.LockFile;
        lock (Held)
        {
            // A read inside an exclusive or a shared lease, or an exclusive inside an exclusive,
            // joins the lease this process already holds.
            if (Held.TryGetValue(key, out var holder))
            {
                // A read lease in progress here refuses a writer just as one in another process does.
                if (exclusive && !holder.Exclusive)
                {
                    throw new ArchiveLockedException(_paths.ArchiveRoot);
                }

                holder.Count++;
                return new Lease(key);
            }

            FileStream stream;
            try
            {
                Directory.CreateDirectory(_paths.ArchiveRoot);
                stream = exclusive
                    ? new FileStream(key, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
                    : new FileStream(key, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                throw new ArchiveLockedException(_paths.ArchiveRoot, ex);
            }

            Held[key] = new Holder { Stream = stream, Exclusive = exclusive, Count = 1 };
            return new Lease(key);
        }
    }

    private sealed class Holder
    {
        public required FileStream Stream { get; init; }
        public required bool Exclusive { get; init; }
        public int Count { get; set; }
    }

    private sealed class Lease : IDisposable
    {
        private string? _key;

        public Lease(string key) => _key = key;

        public void Dispose()
        {
            lock (Held)
            {
                // Clearing the key makes a second Dispose a no-op.
                if (_key is null || !Held.TryGetValue(_key, out var holder))
                {
                    return;
                }

                if (--holder.Count == 0)
                {
                    holder.Stream.Dispose();
                    Held.Remove(_key);
                }

                _key = null;
            }
        }
    }
}
