using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Hashing;
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Restore;

/// <summary>
/// Carries out a <see cref="RestorePlan"/>: each file is written to a temporary name beside its
/// destination, checked against its content hash, and only then moved into place, so corrupt
/// content is reported and never written under the real name. Every run, finished or not, leaves
/// one <see cref="RestoreLogEntry"/>.
/// </summary>
public sealed class RestoreExecutor
{
    private readonly IContentReader _content;
    private readonly IRestoreTarget _target;
    private readonly IRestoreLogWriter _log;
    private readonly IIdGenerator _idGenerator;
    private readonly TimeProvider _timeProvider;

    public RestoreExecutor(IContentReader content, IRestoreTarget target, IRestoreLogWriter log,
        TimeProvider? timeProvider = null)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _idGenerator = new UlidIdGenerator(_timeProvider);
    }

    public RestoreResult Execute(RestorePlan plan, string jobId, IProgress<RestoreProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var restoreId = _idGenerator.NewId();
        var startedUtc = _timeProvider.GetUtcNow().UtcDateTime;
        var collisions = new List<string>();
        var missing = new List<string>(plan.MissingContent);
        var corrupt = new List<string>();
        // Files the plan already found without content count as failed, so the result covers the
        // whole selection.
        int restored = 0, skipped = 0, failed = plan.MissingContent.Count, done = 0;

        RestoreResult Finish(RestoreStatus status)
        {
            var result = new RestoreResult
            {
                RestoreId = restoreId,
                Status = status,
                DestinationPath = plan.TargetFolder,
                SelectedCount = plan.Items.Count + plan.MissingContent.Count,
                RestoredCount = restored,
                SkippedCount = skipped,
                FailedCount = failed,
                Collisions = collisions,
                MissingContent = missing,
                CorruptContent = corrupt
            };
            _log.Write(jobId, new RestoreLogEntry
            {
                RestoreId = restoreId,
                SourceSnapshotId = plan.SnapshotId,
                DestinationPath = plan.TargetFolder,
                CollisionPolicy = plan.CollisionPolicy.ToString(),
                StartedUtc = startedUtc,
                CompletedUtc = _timeProvider.GetUtcNow().UtcDateTime,
                Status = status.ToString(),
                SelectedCount = result.SelectedCount,
                RestoredCount = restored,
                SkippedCount = skipped,
                FailedCount = failed,
                Collisions = collisions,
                MissingContent = missing,
                CorruptContent = corrupt
            });
            return result;
        }

        try
        {
            foreach (var directory in plan.Directories)
            {
                _target.EnsureDirectory(directory, plan.TargetFolder);
            }

            foreach (var item in plan.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Content can go between planning and this run; it is reported like content the plan
                // found missing.
                if (!_content.Exists(item.Hash))
                {
                    missing.Add(item.RelativePath);
                    failed++;
                }
                else
                {
                    // The target folder is passed so the target can refuse a folder that leads out of it
                    // through a link already on disk.
                    _target.EnsureDirectory(Path.GetDirectoryName(item.DestinationPath)!, plan.TargetFolder);
                    var destination = item.DestinationPath;
                    var write = true;
                    if (_target.Exists(destination))
                    {
                        collisions.Add(item.RelativePath);
                        switch (plan.CollisionPolicy)
                        {
                            case CollisionPolicy.Rename:
                                destination = FreeName(destination);
                                break;
                            case CollisionPolicy.Overwrite:
                                break;
                            default:
                                write = false;
                                skipped++;
                                break;
                        }
                    }

                    if (write)
                    {
                        if (WriteVerified(item, destination, plan))
                        {
                            restored++;
                        }
                        else
                        {
                            corrupt.Add(item.RelativePath);
                            failed++;
                        }
                    }
                }

                progress?.Report(new RestoreProgress
                {
                    FilesProcessed = ++done,
                    FilesTotal = plan.Items.Count,
                    CurrentPath = item.RelativePath
                });
            }
        }
        catch (OperationCanceledException)
        {
            Finish(RestoreStatus.Cancelled);
            throw;
        }
        catch (Exception)
        {
            Finish(RestoreStatus.Failed);
            throw;
        }

        var final = failed > 0 && restored == 0 ? RestoreStatus.Failed
            : failed > 0 || collisions.Count > 0 ? RestoreStatus.CompletedWithWarnings
            : RestoreStatus.Completed;
        return Finish(final);
    }

    /// <summary>
    /// Writes the object under a temporary name and moves it into place only when its bytes hash to
    /// the expected value; returns false (and removes the temporary file) otherwise.
    /// </summary>
    private bool WriteVerified(RestorePlanItem item, string destination, RestorePlan plan)
    {
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".restoring";
        string actual;
        try
        {
            using var source = _content.OpenRead(item.Hash);
            using var output = _target.OpenWrite(temp, plan.TargetFolder);
            (actual, _) = Sha256.CopyAndComputeHex(source, output);
        }
        catch
        {
            _target.Delete(temp);
            throw;
        }

        if (!string.Equals(actual, item.Hash, StringComparison.OrdinalIgnoreCase))
        {
            _target.Delete(temp);
            return false;
        }

        _target.Move(temp, destination, overwrite: plan.CollisionPolicy == CollisionPolicy.Overwrite);
        return true;
    }

    /// <summary>"report.txt" becomes "report (1).txt", then "report (2).txt", until one is free.</summary>
    private string FreeName(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(directory, $"{name} ({n}){extension}");
            if (!_target.Exists(candidate))
            {
                return candidate;
            }
        }
    }
}
