using CalraRix.Guard.Application.Licensing;
using CalraRix.Guard.Application.State;
using CalraRix.Protection.Core.Storage;
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Retention;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Guard.Application.Retention;

/// <summary>
/// Orchestrates safe retention: gathers the job's committed snapshots, every other
/// job's committed snapshots and the archive objects, asks
/// <see cref="RetentionPlanner"/> for a dry-run plan, and — only on request
/// (<see cref="Run"/>) — applies it: removes the deleted snapshots, quarantines the
/// now-unreferenced objects, then purges the quarantine.
/// Every run (executed or aborted) lands in the retention log.
/// </summary>
public sealed class RetentionService
{
    private readonly IArchiveMetadataStore _archive;
    private readonly IRetentionStore _retentionStore;
    private readonly IArchiveLock _archiveLock;
    private readonly IRetentionLogWriter _log;
    private readonly IGuardAccessPolicy _accessPolicy;
    private readonly IIdGenerator _idGenerator;
    private readonly TimeProvider _timeProvider;

    /// <param name="archive">Source of every committed snapshot's manifest; which
    /// objects survive depends on these manifests being the genuine ones.</param>
    public RetentionService(IArchiveMetadataStore archive, IRetentionStore retentionStore,
        IArchiveLock archiveLock, IRetentionLogWriter log,
        IIdGenerator? idGenerator = null, TimeProvider? timeProvider = null,
        IGuardAccessPolicy? accessPolicy = null)
    {
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _retentionStore = retentionStore ?? throw new ArgumentNullException(nameof(retentionStore));
        _archiveLock = archiveLock ?? throw new ArgumentNullException(nameof(archiveLock));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Without a supplied policy every capability is allowed, so Run never refuses on license
        // grounds.
        _accessPolicy = accessPolicy ?? AllowAllAccessPolicy.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Depends on _timeProvider, so the time provider must be assigned before this line.
        _idGenerator = idGenerator ?? new UlidIdGenerator(_timeProvider);
    }

    /// <summary>Dry-run plan only: what <see cref="Run"/> would delete. Changes nothing.</summary>
    public RetentionPlan Preview(string jobId, RetentionPolicy policy)
    {
        // Preview takes no lock and checks no capability, so its plan can differ from what a later
        // Run computes.
        var gathered = Gather(jobId);
        return RetentionPlanner.BuildPlan(jobId, gathered.Candidates, gathered.Objects,
            policy, _timeProvider.GetUtcNow().UtcDateTime, gathered.Survivors);
    }

    /// <summary>Applies the plan. When the planner aborts, nothing is deleted.</summary>
    public RetentionResult Run(string jobId, RetentionPolicy policy)
    {
        // The capability is checked before the lock is taken, so a refused caller never blocks
        // other archive work.
        _accessPolicy.RequireCapability(GuardCapability.RunRetention);

        // Gathering, planning and deleting all happen under one lock, so no snapshot can be
        // committed between planning and deleting.
        using var _ = _archiveLock.Acquire();
        // One timestamp feeds both the plan's age calculations and the log entry, so they always
        // agree.
        var ranUtc = _timeProvider.GetUtcNow().UtcDateTime;
        var gathered = Gather(jobId);
        var plan = RetentionPlanner.BuildPlan(jobId, gathered.Candidates, gathered.Objects,
            policy, ranUtc, gathered.Survivors);
        var retentionId = _idGenerator.NewId();

        // An aborted plan is still logged with zero objects deleted, and nothing in the store is
        // touched.
        if (plan.Aborted)
        {
            _log.Write(jobId, LogEntry(retentionId, ranUtc, policy, plan, 0));
            return new RetentionResult
            {
                JobId = jobId,
                Executed = false,
                Aborted = true,
                AbortReason = plan.AbortReason,
                RanUtc = ranUtc,
            };
        }

        // Snapshots go first so that, if quarantining fails partway, no remaining snapshot refers
        // to an object that has already been moved.
        foreach (var snapshotId in plan.SnapshotsToDelete)
            _retentionStore.DeleteSnapshot(jobId, snapshotId);

        foreach (var hash in plan.ObjectsToDelete)
            _retentionStore.QuarantineObject(hash);

        // Purging the quarantine is the irreversible step.
        _retentionStore.PurgeQuarantine();

        // Logged only after the purge succeeds; an exception earlier leaves no log entry for this
        // run.
        _log.Write(jobId, LogEntry(retentionId, ranUtc, policy, plan, plan.ObjectsToDelete.Count));
        return new RetentionResult
        {
            JobId = jobId,
            Executed = true,
            SnapshotsDeleted = plan.SnapshotsToDelete.Count,
            ObjectsDeleted = plan.ObjectsToDelete.Count,
            ReclaimedBytes = plan.EstimatedReclaimedBytes,
            RanUtc = ranUtc,
        };
    }

    // ---- gathering ----

    // Objects are shared across jobs, and the planner's "unreferenced" test
    // consults Survivors — so Survivors must hold every other job's committed
    // snapshots, or another job's objects get quarantined against an invisible
    // reference.
    private (IReadOnlyList<CommittedSnapshot> Candidates, IReadOnlyList<CommittedSnapshot> Survivors,
             IReadOnlyList<StoredObject> Objects) Gather(string jobId)
    {
        // The job's own snapshots are the only deletion candidates; every other job's snapshots
        // only protect objects.
        var candidates = ReadJobSnapshots(jobId);
        var survivors = new List<CommittedSnapshot>();
        foreach (var otherJobId in _archive.ListJobDirectoryIds())
        {
            // Ordinal comparison, so job ids that differ only in case count as different jobs.
            if (string.Equals(otherJobId, jobId, StringComparison.Ordinal))
                continue;
            survivors.AddRange(ReadJobSnapshots(otherJobId));
        }
        return (candidates, survivors, _retentionStore.ListObjects());
    }

    private List<CommittedSnapshot> ReadJobSnapshots(string jobId)
    {
        var result = new List<CommittedSnapshot>();
        foreach (var snapshotId in _archive.ListCommittedSnapshotIds(jobId))
            result.Add(ReadCommitted(jobId, snapshotId));
        return result;
    }

    private CommittedSnapshot ReadCommitted(string jobId, string snapshotId)
    {
        // A fallback has a minimum creation time and a null hash list; what the planner does with
        // such a snapshot decides whether objects survive.
        var fallback = new CommittedSnapshot(snapshotId, DateTime.MinValue, null);

        byte[]? manifestBytes;
        ManifestHashFile hashFile;
        try
        {
            manifestBytes = _archive.ReadManifestBytes(jobId, snapshotId);
            hashFile = _archive.ReadManifestHash(jobId, snapshotId);
        }
        catch (Exception)
        {
            // Unreadable manifest or hash file: the snapshot is treated as unverifiable.
            return fallback;
        }

        // A missing manifest or a hash mismatch yields the fallback, so content whose integrity
        // cannot be checked is never parsed.
        if (manifestBytes is null || !ManifestIntegrity.HashMatches(manifestBytes, hashFile))
            return fallback;

        SnapshotManifest manifest;
        try
        {
            manifest = ManifestSerializer.Deserialize(manifestBytes);
        }
        catch (Exception)
        {
            // Corrupt manifest: treated as unverifiable rather than failing the
            // whole maintenance pass.
            return fallback;
        }

        // Every file item that carries a hash counts as this snapshot's live hashes, Unchanged ones
        // too, since they point at the objects an earlier snapshot stored.
        var liveHashes = manifest.Items
            .Where(i => i.Type == ItemType.File && i.Hash is not null)
            .Select(i => i.Hash!)
            .ToList();

        return new CommittedSnapshot(snapshotId, manifest.CreatedUtc, liveHashes);
    }

    private static RetentionLogEntry LogEntry(string retentionId, DateTime ranUtc,
        RetentionPolicy policy, RetentionPlan plan, int objectsDeleted) => new()
    {
        RetentionId = retentionId,
        RanUtc = ranUtc,
        Policy = policy.Kind.ToString(),
        Aborted = plan.Aborted,
        AbortReason = plan.AbortReason,
        SnapshotsDeleted = plan.SnapshotsToDelete,
        ObjectsDeleted = objectsDeleted,
        ReclaimedBytes = plan.EstimatedReclaimedBytes,
        SurvivingSnapshotCount = plan.SurvivingSnapshotCount,
    };
}
