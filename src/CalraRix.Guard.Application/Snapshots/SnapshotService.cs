using CalraRix.Guard.Application.Jobs;
using CalraRix.Guard.Application.Licensing;
using CalraRix.Protection.Core.Diagnostics;
using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Scanning;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Guard.Application.Snapshots;

/// <summary>
/// The application-level entry point for creating a new snapshot for a protection job: scans
/// the source root, computes the change set against the job's latest committed snapshot, and
/// persists the result.
///
/// The parent manifest is loaded through the job's durable archive record (<see cref="IArchiveMetadataStore"/>)
/// and checked against its recorded content hash before it is used.
/// The latest committed snapshot is chosen from the local snapshot index together with the
/// committed snapshot ids of the durable archive; ids known only to the archive are ordered by
/// their manifest's <see cref="SnapshotManifest.CreatedUtc"/>.
/// </summary>
public sealed class SnapshotService
{
    private readonly JobService _jobs;
    private readonly IArchiveMetadataStore _archive;
    private readonly IScanFileSystem _scanFileSystem;
    private readonly ISnapshotStore _snapshotStore;
    private readonly ISourceReader _sourceReader;
    private readonly IGuardAccessPolicy _accessPolicy;
    private readonly IIdGenerator _idGenerator;
    private readonly TimeProvider _timeProvider;
    private readonly IArchiveLock _archiveLock;

    public SnapshotService(
        JobService jobs,
        IArchiveMetadataStore archive,
        IScanFileSystem scanFileSystem,
        ISnapshotStore snapshotStore,
        ISourceReader sourceReader,
        IGuardAccessPolicy? accessPolicy = null,
        IIdGenerator? idGenerator = null,
        TimeProvider? timeProvider = null,
        IArchiveLock? archiveLock = null)
    {
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _scanFileSystem = scanFileSystem ?? throw new ArgumentNullException(nameof(scanFileSystem));
        _snapshotStore = snapshotStore ?? throw new ArgumentNullException(nameof(snapshotStore));
        _sourceReader = sourceReader ?? throw new ArgumentNullException(nameof(sourceReader));
        // Optional collaborators fall back to an allow-all policy, the system clock and a no-op
        // lock, which means no locking at all unless one is supplied.
        _accessPolicy = accessPolicy ?? AllowAllAccessPolicy.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _idGenerator = idGenerator ?? new UlidIdGenerator(_timeProvider);
        _archiveLock = archiveLock ?? NoOpArchiveLock.Instance;
    }

    /// <exception cref="SnapshotJobNotFoundException">
    /// <paramref name="jobId"/> does not reference an existing job.
    /// </exception>
    /// <exception cref="SnapshotParentManifestUnreadableException">
    /// The latest snapshot's manifest file is missing, unreadable, or its recorded content
    /// hash no longer matches.
    /// </exception>
    public SnapshotResult CreateSnapshot(string jobId, IProgress<SnapshotProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The capability check comes before the lock is taken, so a denied caller never blocks
        // other runs.
        _accessPolicy.RequireCapability(GuardCapability.CreateSnapshot);

        // The lock is held through scanning, writing and recording, so two runs cannot pick the
        // same parent and write competing snapshots.
        using var archiveLockScope = _archiveLock.Acquire();

        // Durable archive job descriptor: the job must exist there and in the job service.
        if (_archive.ReadJobDescriptor(jobId) is null)
        {
            throw new SnapshotJobNotFoundException(jobId);
        }

        var job = _jobs.GetJob(jobId) ?? throw new SnapshotJobNotFoundException(jobId);
        var parentSnapshotId = SelectLatestCommittedSnapshotId(jobId);
        SnapshotManifest? parent = parentSnapshotId is null ? null : ReadParentManifestOrBlock(jobId, parentSnapshotId);

        // The scan happens after the parent is chosen and verified, so a broken parent stops the
        // run before any source file is read.
        var scan = new SourceScanner(_scanFileSystem).Scan(job.SourceRootPath, job.Exclusions, null, cancellationToken);
        var changeSet = ChangeDetector.Compare(parent, scan);

        var result = new SnapshotWriter(_snapshotStore, _sourceReader, _idGenerator, _timeProvider).Write(
            job,
            changeSet,
            parentSnapshotId,
            progress,
            cancellationToken);

        // The snapshot is recorded in the job service only after the writer returns; if writing
        // throws, nothing is recorded.
        _jobs.RecordSnapshot(result);

        return result;
    }

    private string? SelectLatestCommittedSnapshotId(string jobId)
    {
        // Committed snapshots of the local index keep their recorded CreatedUtc; ids that only
        // the durable archive knows are ordered by their manifest's CreatedUtc.
        var committedSnapshots = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        foreach (var snapshot in _jobs.ListSnapshots(jobId).Where(static snapshot => snapshot.Status == SnapshotStatus.Committed))
        {
            committedSnapshots[snapshot.Id] = snapshot.CreatedUtc;
        }

        foreach (var snapshotId in _archive.ListCommittedSnapshotIds(jobId))
        {
            if (!committedSnapshots.ContainsKey(snapshotId))
            {
                // Local index entries take precedence; the archive manifest is consulted only for
                // ids the index lacks, so each id is read at most once here.
                committedSnapshots[snapshotId] = ReadDurableCreatedUtcOrNewest(jobId, snapshotId);
            }
        }

        // Newest CreatedUtc wins; equal timestamps fall back to the id compared ordinally,
        // descending, so the choice is deterministic. An empty set yields null, which means a full
        // snapshot with no parent.
        return committedSnapshots
            .OrderByDescending(static pair => pair.Value)
            .ThenByDescending(static pair => pair.Key, StringComparer.Ordinal)
            .Select(static pair => pair.Key)
            .FirstOrDefault();
    }

    private DateTime ReadDurableCreatedUtcOrNewest(string jobId, string snapshotId)
    {
        try
        {
            // A manifest that is missing or fails to load sorts as DateTime.MaxValue, so that
            // snapshot wins the ordering and its unreadable manifest then surfaces as
            // SnapshotParentManifestUnreadableException instead of a silently older parent being
            // chosen.
            return _archive.ReadManifest(jobId, snapshotId)?.CreatedUtc ?? DateTime.MaxValue;
        }
        catch (Exception)
        {
            return DateTime.MaxValue;
        }
    }

    /// <summary>
    /// Reads the parent snapshot's manifest from the durable archive and verifies it against its
    /// recorded content hash.
    /// </summary>
    private SnapshotManifest ReadParentManifestOrBlock(string jobId, string parentSnapshotId)
    {
        byte[]? bytes;
        ManifestHashFile? hashFile;
        try
        {
            bytes = _archive.ReadManifestBytes(jobId, parentSnapshotId);
            hashFile = _archive.ReadManifestHash(jobId, parentSnapshotId);
        }
        catch (Exception exception)
        {
            throw new SnapshotParentManifestUnreadableException(jobId, parentSnapshotId, exception);
        }

        // A null hash file is passed through to HashMatches; the parent is used only when its
        // bytes match the recorded hash, since change detection trusts every entry of the parent
        // manifest.
        if (bytes is null || !ManifestIntegrity.HashMatches(bytes, hashFile))
        {
            throw new SnapshotParentManifestUnreadableException(jobId, parentSnapshotId);
        }

        // Deserialization runs only after the hash check, so a parse failure means bytes that
        // matched their hash but cannot be read, and it is reported as the same unreadable-parent
        // error.
        try
        {
            return ManifestSerializer.Deserialize(bytes);
        }
        catch (Exception exception)
        {
            throw new SnapshotParentManifestUnreadableException(jobId, parentSnapshotId, exception);
        }
    }
}
