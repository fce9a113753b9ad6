// Guard end to end on real folders: licence, job, snapshot, browse, restore, verify, retention preview.
// Usage: dotnet run --project examples/GuardExample -- <source folder> <archive folder> <restore folder>
using CalraRix.Guard.Application.Jobs;
using CalraRix.Guard.Application.Licensing;
using CalraRix.Guard.Application.Restore;
using CalraRix.Guard.Application.Retention;
using CalraRix.Guard.Application.Snapshots;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Verification;
using CalraRix.Protection.LocalStore;

// The source, archive and restore folders must all be given. Any other argument count prints usage
// and exits with code 2, before the licence database is opened.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: GuardExample <source folder> <archive folder> <restore folder>");
    return 2;
}

// GetFullPath resolves each argument against the current directory, so relative folders work. The
// job then records absolute roots.
var source = Path.GetFullPath(args[0]);
var archiveRoot = Path.GetFullPath(args[1]);
var restoreRoot = Path.GetFullPath(args[2]);

// The host is created from the per-user app-state database. Its AccessPolicy is the gate passed to
// the job, snapshot and retention services.
using var host = await GuardLicensingHost.CreateAsync(AppPaths.AppStateDatabase);
Console.WriteLine($"Licence: {host.CurrentState.Status} until {host.CurrentState.TrialExpiresUtc:u} ({AppPaths.AppStateDatabase})");

// The same LocalArchiveLock instance goes to the job service, the snapshot store, the snapshot,
// restore and retention services. The verifier is built without it.
var archiveLock = new LocalArchiveLock(archiveRoot);
var archive = new LocalArchiveStore(archiveRoot);
var content = new LocalContentReader(archiveRoot);
using var catalog = new LocalArchiveCatalog(archiveRoot);
var jobs = new JobService(catalog, archive, accessPolicy: host.AccessPolicy, archiveLock: archiveLock);
var snapshots = new SnapshotService(jobs, archive, new LocalScanFileSystem(),
    new LocalSnapshotStore(archiveRoot, archiveLock: archiveLock), new LocalSourceReader(),
    host.AccessPolicy, archiveLock: archiveLock);
var restore = new RestoreService(archive, content, new LocalRestoreTarget(), new LocalRestoreLogWriter(archiveRoot),
    archiveLock: archiveLock);
var retention = new RetentionService(archive, new LocalRetentionStore(archiveRoot), archiveLock,
    new LocalRetentionLogWriter(archiveRoot), accessPolicy: host.AccessPolicy);
var verifier = new SnapshotVerifier(archive, content, new LocalVerificationStore(archiveRoot));

// This runs before CreateJob, so job creation works against the catalog as this call leaves it.
jobs.EnsureCatalogReflectsArchive();
ProtectionJob job;
try
{
    // The job is named after the last segment of the source path. Retention, exclusions and
    // product hint keep the request's defaults.
    job = jobs.CreateJob(new CreateJobRequest
    {
        Name = Path.GetFileName(source),
        SourceRootPath = source,
        ArchiveRootPath = archiveRoot,
    });
}
catch (JobValidationException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
Console.WriteLine($"Job: {job.Id} '{job.Name}' {job.SourceRootPath} -> {job.ArchiveRootPath}");

var result = snapshots.CreateSnapshot(job.Id);
var summary = result.Summary;
// A null ParentSnapshotId is printed as a full snapshot. Otherwise the parent id is shown.
Console.WriteLine($"Snapshot: {result.SnapshotId} {result.Status}, parent {result.ParentSnapshotId ?? "none (full)"}");
Console.WriteLine($"  added {summary.Added}, modified {summary.Modified}, deleted {summary.Deleted}, " +
    $"unchanged {summary.Unchanged}, skipped {summary.Skipped}, bytes added {summary.BytesAdded}");
foreach (var warning in result.Warnings)
    Console.WriteLine($"  warning {warning.Code}: {warning.Path} {warning.Message}");

var entries = restore.Browse(job.Id, result.SnapshotId);
Console.WriteLine($"Browse: {entries.Count} item(s)");
foreach (var entry in entries)
    Console.WriteLine($"  {entry.Type,-9} {entry.Size,10} {entry.Path}");

// The destination comes from the restore folder, the job name and the snapshot id. Each snapshot
// therefore gets its own destination below the restore folder.
var target = RestoreService.DefaultDestination(restoreRoot, job.Name, result.SnapshotId);
// The plan gets an empty selection list and the SkipExisting collision policy. The counts printed
// after Execute show what was selected, restored, skipped and failed.
var plan = restore.BuildPlan(job.Id, result.SnapshotId, [], target, CollisionPolicy.SkipExisting);
var restored = restore.Execute(plan, job.Id);
Console.WriteLine($"Restore into {target}: {restored.Status}, restored {restored.RestoredCount} of {restored.SelectedCount}, " +
    $"skipped {restored.SkippedCount}, failed {restored.FailedCount}");

// Full verification checks the snapshot just taken. It reports missing content and hash mismatches
// separately.
var verification = verifier.Verify(job.Id, result.SnapshotId, VerificationLevel.Full);
Console.WriteLine($"Verify (full): {verification.Outcome}, {verification.CheckedItemCount} item(s) checked, " +
    $"{verification.MissingContentCount} missing, {verification.HashMismatchCount} mismatched");

// Only a preview is asked for; retention is never run here. The preview lists what keep-last-1
// would delete, the reclaimable bytes, and the abort reason if it aborted.
var preview = retention.Preview(job.Id, RetentionPolicy.KeepLast(1));
Console.WriteLine($"Retention preview (keep last 1): delete {preview.SnapshotsToDelete.Count} snapshot(s), " +
    $"{preview.ObjectsToDelete.Count} object(s), {preview.EstimatedReclaimedBytes} bytes; " +
    $"{preview.SurvivingSnapshotCount} surviving{(preview.Aborted ? $"; aborted: {preview.AbortReason}" : "")}");
// Exit codes: 0 for success, 1 for a rejected job, 2 for bad usage.
return 0;
