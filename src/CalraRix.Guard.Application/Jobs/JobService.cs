using CalraRix.Guard.Application.Licensing;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Paths;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Guard.Application.Jobs;

/// <summary>Thrown when a job definition cannot be created or changed; carries every problem found.</summary>
public sealed class JobValidationException : Exception
{
    public JobValidationException(IReadOnlyList<string> errors)
        : base("The protection job is not valid: " + string.Join("; ", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}

/// <summary>
/// Creates and maintains protection jobs. The filesystem is probed through <see cref="IJobPathProbe"/> so the
/// application layer stays host-agnostic; Core stays filesystem-free. The archive-location nesting rules live
/// in <see cref="ProtectionJobValidation"/> so the service and anything else validating a job agree exactly.
/// </summary>
public sealed class JobService
{
    private readonly IArchiveCatalog _catalog;
    private readonly IArchiveMetadataStore _archive;
    private readonly IGuardAccessPolicy _accessPolicy;
    private readonly IJobPathProbe _paths;
    /// <summary>
    /// Optional collaborators fall back to permissive or system defaults: every capability is
    /// allowed, the real filesystem is probed, and the archive lock does nothing.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly IArchiveLock _archiveLock;

    public JobService(IArchiveCatalog catalog, IArchiveMetadataStore archive, TimeProvider? timeProvider = null,
        IGuardAccessPolicy? accessPolicy = null, IJobPathProbe? pathProbe = null, IArchiveLock? archiveLock = null)
    {
        if (catalog is null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        if (archive is null)
        {
            throw new ArgumentNullException(nameof(archive));
        }

        _catalog = catalog;
        _archive = archive;
        _accessPolicy = accessPolicy ?? AllowAllAccessPolicy.Instance;
        _paths = pathProbe ?? SystemJobPathProbe.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _archiveLock = archiveLock ?? NoOpArchiveLock.Instance;
        // The catalog must exist before any query or upsert below, so it is created once per
        // service.
        _catalog.EnsureCreated();
    }

    /// <summary>
    /// Creates a job and persists its descriptor and catalog row. Holding the archive lock for the whole create
    /// keeps two creates against the same archive from each registering their own job: the second create
    /// re-checks and adopts the job the first just made instead of writing a new one.
    /// </summary>
    public ProtectionJob CreateJob(CreateJobRequest request)
    {
        _accessPolicy.RequireCapability(GuardCapability.CreateJob);
        using var archiveLock = _archiveLock.Acquire();
        // Validation runs after the lock is taken, so the foreign-data and nesting checks see the
        // archive as no other create can change it.
        Validate(request.SourceRootPath, request.ArchiveRootPath, request.Retention);

        // Re-check for an existing job here, under the lock, rather than trusting a caller-side check.
        var existing = FindExistingJob(request.SourceRootPath);
        if (existing is not null)
        {
            // Adopting an archived job also restores its catalog row, which may be missing after a
            // forget or on a new machine.
            _catalog.UpsertJob(existing);
            return existing;
        }

        // The request's retention and exclusions are taken as given; only the name is trimmed.
        var job = new ProtectionJob
        {
            Id = Guid.NewGuid().ToString(),
            Name = request.Name.Trim(),
            SourceRootPath = request.SourceRootPath,
            ArchiveRootPath = request.ArchiveRootPath,
            Retention = request.Retention,
            Exclusions = request.ExclusionPatterns.Select(p => new ExclusionRule(p)).ToList(),
            ProductHint = request.ProductHint,
            CreatedUtc = _timeProvider.GetUtcNow().UtcDateTime,
        };
        Persist(job);
        return job;
    }

    /// <summary>
    /// Persists descriptor edits under the archive lock. The source and archive roots and the retention policy are
    /// re-validated before anything is written.
    /// </summary>
    public ProtectionJob UpdateJob(ProtectionJob job)
    {
        _accessPolicy.RequireCapability(GuardCapability.EditJob);
        using var archiveLock = _archiveLock.Acquire();
        // Update goes through the same path and retention checks as create, but it does not look
        // for an existing job in the archive.
        Validate(job.SourceRootPath, job.ArchiveRootPath, job.Retention);
        Persist(job);
        return job;
    }

    /// <summary>Removes only the catalog row / local binding. The archive is untouched.</summary>
    public void ForgetJob(string jobId) => _catalog.DeleteJob(jobId);

    /// <summary>
    /// Deletes the job's archive data and its catalog row. Takes the archive lock so the removal is serialized with
    /// other writers of the same archive.
    /// </summary>
    public void DeleteJobAndData(string jobId)
    {
        // Order matters: the catalog row goes first, so a failure while deleting archive data
        // leaves an orphaned archive that the next reconcile can restore, not a row pointing at
        // nothing.
        _accessPolicy.RequireCapability(GuardCapability.DeleteJobData);
        using var archiveLock = _archiveLock.Acquire();
        _catalog.DeleteJob(jobId);
        _archive.DeleteJobData(jobId);
    }

    public IReadOnlyList<ProtectionJob> ListJobs() => _catalog.ListJobs();

    public ProtectionJob? GetJob(string jobId) => _catalog.GetJob(jobId);

    public IReadOnlyList<Snapshot> ListSnapshots(string jobId) => _catalog.ListSnapshots(jobId);

    /// <summary>
    /// Rebuilds the catalog from the archive when the two disagree — a job missing from the catalog, or a snapshot
    /// set that differs from the committed snapshots in the archive.
    /// </summary>
    public void EnsureCatalogReflectsArchive()
    {
        if (CatalogDisagreesWithArchive())
        {
            _catalog.Rebuild(_archive);
        }
    }

    /// <summary>
    /// True when the committed archive and the catalog hold different things: an archived job with no catalog row,
    /// a committed snapshot the catalog lacks, or a cataloged snapshot the archive no longer has.
    /// </summary>
    private bool CatalogDisagreesWithArchive()
    {
        // The scan stops at the first disagreement. A catalog job with no archive data is never
        // flagged, because only archived job ids are walked.
        foreach (var jobId in _archive.ListJobIds())
        {
            if (_catalog.GetJob(jobId) is null)
            {
                return true;
            }

            // Both id sets compare case-insensitively, so ids that differ only in case count as
            // the same snapshot.
            var cataloged = _catalog.ListSnapshots(jobId).Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var durable = _archive.ListCommittedSnapshotIds(jobId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (durable.Any(id => !cataloged.Contains(id)) || cataloged.Any(id => !durable.Contains(id)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Records a finished snapshot (committed or not) in the catalog for browsing and retention UI.</summary>
    public void RecordSnapshot(SnapshotResult result)
    {
        // A recorded snapshot always starts with an unknown verification outcome, even if an
        // earlier record for the same id held another.
        _catalog.UpsertSnapshot(new Snapshot
        {
            Id = result.SnapshotId,
            JobId = result.JobId,
            ParentSnapshotId = result.ParentSnapshotId,
            CreatedUtc = result.CreatedUtc,
            Status = result.Status,
            Summary = result.Summary,
            Verification = Protection.Core.Verification.VerificationOutcome.NotVerified,
        });

        var job = _catalog.GetJob(result.JobId);
        // With no catalog row for the job, only the snapshot is recorded and the job's last-run
        // fields stay as they were.
        if (job is not null)
        {
            _catalog.UpsertJob(job with
            {
                LastSnapshotUtc = result.CreatedUtc,
                LastStatus = result.Status,
            });
        }
    }

    private ProtectionJob? FindExistingJob(string sourceRootPath)
    {
        foreach (var jobId in _archive.ListJobIds())
        {
            // An unreadable descriptor blocks the create outright rather than being skipped, so a
            // damaged archive is never adopted or overwritten.
            var descriptor = _archive.ReadJobDescriptor(jobId);
            if (descriptor is null)
            {
                throw new JobValidationException(new[]
                {
                    "This archive location already holds data that could not be read. Choose a different location.",
                });
            }

            // The loop returns or throws on the first archived job, so only one job is ever
            // considered per archive: it is adopted if it protects the same source, and any other
            // source is refused.
            if (PathNesting.IsSameLocation(descriptor.SourceRootPath, sourceRootPath))
            {
                return CatalogMapping.ToJob(descriptor);
            }

            throw new JobValidationException(new[]
            {
                $"This archive location is already protecting '{descriptor.SourceRootPath}'. Choose a different location.",
            });
        }

        return null;
    }

    private void Persist(ProtectionJob job)
    {
        // The archive descriptor is written before the catalog row. If the catalog write fails,
        // the archive still holds the job and a later reconcile can rebuild the row.
        _archive.WriteJobDescriptor(CatalogMapping.ToDescriptor(job));
        _catalog.UpsertJob(job);
    }

    private void Validate(string sourceRoot, string archiveRoot, RetentionPolicy retention)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(sourceRoot))
        {
            errors.Add("Choose a folder to protect.");
        }

        if (string.IsNullOrWhiteSpace(archiveRoot))
        {
            errors.Add("Choose where to keep the archive.");
        }

        // Blank paths stop validation here, so the filesystem probes below never receive an empty
        // path.
        if (errors.Count > 0)
        {
            throw new JobValidationException(errors);
        }

        if (!_paths.DirectoryExists(sourceRoot))
        {
            errors.Add($"The folder to protect does not exist: '{sourceRoot}'.");
        }

        if (_paths.IsProtectedSystemLocation(sourceRoot))
        {
            errors.Add("System folders and whole drives cannot be protected. Choose a specific folder.");
        }

        // These checks are chained: once the archive path turns out to be a file or not writable,
        // the foreign-data check is skipped.
        if (_paths.FileExists(archiveRoot))
        {
            errors.Add("The archive location must be a folder, not a file.");
        }
        else if (!_paths.CanCreateOrWrite(archiveRoot))
        {
            errors.Add($"The archive location cannot be created or written to: '{archiveRoot}'.");
        }
        else if (_archive.ContainsForeignData())
        {
            errors.Add("The archive location already contains other files. Choose an empty or new folder.");
        }

        // Nesting rules are shared with protection's own revalidation, so the two can never drift.
        foreach (var issue in ProtectionJobValidation.ValidatePaths(sourceRoot, archiveRoot))
        {
            errors.Add(issue switch
            {
                JobPathIssue.SourceEqualsArchive => "The archive location must be different from the source folder.",
                JobPathIssue.ArchiveInsideSource => "The archive location must not be inside the source folder.",
                JobPathIssue.SourceInsideArchive => "The source folder must not be inside the archive location.",
                _ => issue.ToString(),
            });
        }

        // Retention problems are gathered with the path problems, so the caller gets every error
        // in one exception.
        errors.AddRange(retention.Validate());

        if (errors.Count > 0)
        {
            throw new JobValidationException(errors);
        }
    }
}
