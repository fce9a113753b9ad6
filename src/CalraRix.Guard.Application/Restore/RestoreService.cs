/*
 * Restores files from committed snapshots. Browse and BuildPlan both read a snapshot manifest
 * through ReadManifest, which throws when the snapshot is absent and also when its integrity hash
 * fails, unless the caller opts into an untrusted manifest. Execute takes a plan built earlier,
 * confirms that every object it names is still in content storage, and only then passes the plan
 * to a new RestoreExecutor. Each public call holds a read lock for its own duration only. That
 * lock is not held from BuildPlan through to Execute, which is why Execute checks the plan again.
 */
using CalraRix.Guard.Application.Licensing;
using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Guard.Application.Restore;

public sealed class SnapshotNotFoundException : Exception
{
    public SnapshotNotFoundException(string jobId, string snapshotId)
        : base($"No committed snapshot '{snapshotId}' was found for job '{jobId}'.") { }
}

public sealed class ManifestIntegrityException : Exception
{
    public ManifestIntegrityException(string jobId, string snapshotId)
        : base($"The manifest for snapshot '{snapshotId}' (job '{jobId}') failed its integrity check (manifest.hash) and was not read.")
    {
        JobId = jobId;
        SnapshotId = snapshotId;
    }

    public string JobId { get; }
    public string SnapshotId { get; }
}

/// <summary>
/// Carries every missing path rather than just the first, so the caller can report the whole gap
/// before rebuilding.
/// </summary>
public sealed class RestorePlanStaleException : Exception
{
    public RestorePlanStaleException(IReadOnlyList<string> missingPaths)
        : base($"The restore plan is stale: {missingPaths.Count} archived object(s) could no longer be found. Rebuild the plan and retry.")
        => MissingPaths = missingPaths;

    public IReadOnlyList<string> MissingPaths { get; }
}

public sealed class RestoreService
{
    private readonly IArchiveMetadataStore _archive;
    private readonly IContentReader _content;
    private readonly IRestoreTarget _target;
    private readonly IRestoreLogWriter _log;
    private readonly IArchiveLock _archiveLock;
    private readonly TimeProvider _timeProvider;

    public RestoreService(IArchiveMetadataStore archive, IContentReader content, IRestoreTarget target,
        IRestoreLogWriter log, TimeProvider? timeProvider = null, IArchiveLock? archiveLock = null)
    {
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // With no lock supplied, a no-op lock stands in, so the read-lock calls below never need a
        // null check.
        _archiveLock = archiveLock ?? NoOpArchiveLock.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public IReadOnlyList<SnapshotEntry> Browse(string jobId, string snapshotId, string? filter = null, bool allowUntrustedManifest = false)
    {
        using var _ = _archiveLock.AcquireRead();
        return SnapshotBrowser.ListLiveItems(ReadManifest(jobId, snapshotId, allowUntrustedManifest), filter);
    }

    public RestorePlan BuildPlan(string jobId, string snapshotId, IReadOnlyList<string> selection,
        string targetFolder, CollisionPolicy collisionPolicy, bool allowUntrustedManifest = false)
    {
        using var _ = _archiveLock.AcquireRead();
        return RestorePlanBuilder.Build(ReadManifest(jobId, snapshotId, allowUntrustedManifest), selection,
            targetFolder, collisionPolicy, _content);
    }

    public RestoreResult Execute(RestorePlan plan, string jobId, IProgress<RestoreProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var _ = _archiveLock.AcquireRead();

        // The check runs over all items before any restore work starts. For example, in a plan of
        // three items where one hash is gone, the exception lists that one path and the executor
        // is never created.
        var missing = plan.Items
            .Where(i => !_content.Exists(i.Hash))
            .Select(i => i.RelativePath)
            .ToList();

        if (missing.Count > 0)
            throw new RestorePlanStaleException(missing);

        // A fresh executor is built for each call and given the service's TimeProvider, so tests
        // that inject a clock see consistent times.
        var executor = new RestoreExecutor(_content, _target, _log, timeProvider: _timeProvider);
        return executor.Execute(plan, jobId, progress, cancellationToken);
    }

    public static string DefaultDestination(string baseFolder, string jobName, string snapshotId)
    {
        // Each character that is invalid in a file name becomes '_'; for example "Docs/Work" gives
        // baseFolder\Restored from Guard\Docs_Work\snapshotId.
        var safeJobName = new string(jobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(baseFolder, "Restored from Guard", safeJobName, snapshotId);
    }

    // Reads the manifest and — unless the caller deliberately opted into an
    // untrusted manifest — verifies its integrity hash before parsing.
    private SnapshotManifest ReadManifest(string jobId, string snapshotId, bool allowUntrustedManifest)
    {
        // Null bytes mean there is no committed snapshot with this id for this job.
        var bytes = _archive.ReadManifestBytes(jobId, snapshotId)
            ?? throw new SnapshotNotFoundException(jobId, snapshotId);

        // The hash is checked on the raw bytes before deserializing, so a manifest that fails the
        // check is never parsed.
        if (!allowUntrustedManifest
            && !ManifestIntegrity.HashMatches(bytes, _archive.ReadManifestHash(jobId, snapshotId)))
            throw new ManifestIntegrityException(jobId, snapshotId);

        return ManifestSerializer.Deserialize(bytes);
    }
}
