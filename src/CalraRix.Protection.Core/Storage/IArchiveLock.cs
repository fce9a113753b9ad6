namespace CalraRix.Protection.Core.Storage;

using System;

/// <summary>
/// A lease over a store's mutable state, acquired around commit-mutating sequences and released
/// when the sequence completes. The default <see cref="NoOpArchiveLock"/> is a no-op for the
/// single-writer caller (which never mutates concurrently and relies on single-
/// writer tool discipline); a multi-process store (e.g., LocalSnapshotStore) may inject a real lock
/// so two concurrent committers can't interleave inside the commit lifecycle.
/// </summary>
public interface IArchiveLock
{
    /// <summary>Acquires the lease. Callers must hold the returned <see cref="IDisposable"/> for the duration of the mutation.</summary>
    IDisposable Acquire();

    /// <summary>
    /// Acquires a shared read lease. The default is a no-op; locking implementations can use this
    /// to fail reads while another process is actively mutating persisted state.
    /// </summary>
    IDisposable AcquireRead();

    /// <summary>True while an exclusive mutation lease is held by this process.</summary>
    bool HoldsExclusiveLease { get; }

    /// <summary>
    /// Best-effort cleanup for durable lock files that are not needed after the last lease is
    /// released. Implementations may return false when the platform cannot unlink them.
    /// </summary>
    bool TryDeleteLockFileOnRelease() => false;
}

/// <summary>A <see cref="IArchiveLock"/> whose <see cref="Acquire"/> is a no-op. Default for package-per-source mode.</summary>
public sealed class NoOpArchiveLock : IArchiveLock
{
    /// <summary>Process-wide shared instance — the default for the Guard services when none is injected.</summary>
    public static readonly NoOpArchiveLock Instance = new();

    /// <summary>
    /// Hands back the same shared lease on every call, so acquiring allocates nothing and nesting
    /// or repeated acquires never block.
    /// </summary>
    public IDisposable Acquire() => NoOpLease.Instance;

    /// <summary>
    /// Reads are never refused here, even while a write sequence is in progress.
    /// </summary>
    public IDisposable AcquireRead() => NoOpLease.Instance;

    /// <summary>
    /// Reports true with no lease taken, so checks that require an exclusive lease always pass in
    /// single-writer mode.
    /// </summary>
    public bool HoldsExclusiveLease => true;

    private sealed class NoOpLease : IDisposable
    {
        public static readonly NoOpLease Instance = new();
        /// <summary>
        /// Disposing is harmless and may happen any number of times, since the single shared
        /// instance is returned to every caller.
        /// </summary>
        public void Dispose() { }
    }
}
