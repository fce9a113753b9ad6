using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Retention;

/// <summary>
/// Decides which of a job's snapshots a <see cref="RetentionPolicy"/> removes and which content
/// objects go with them. Pure function: no IO, no clock.
/// </summary>
public static class RetentionPlanner
{
    /// <param name="candidates">The job's own committed snapshots, the only ones that may be deleted.</param>
    /// <param name="objects">Every object in the content store.</param>
    /// <param name="survivors">Committed snapshots of every other job; they only protect objects.</param>
    public static RetentionPlan BuildPlan(
        string jobId,
        IReadOnlyList<CommittedSnapshot> candidates,
        IReadOnlyList<StoredObject> objects,
        RetentionPolicy policy,
        DateTime nowUtc,
        IReadOnlyList<CommittedSnapshot> survivors)
    {
        var problems = policy.Validate();
        if (problems.Count > 0)
        {
            return Abort(candidates, $"The retention policy of job '{jobId}' is not valid: {string.Join(" ", problems)}");
        }

        // Newest first; equal timestamps fall back to the id, descending, so the order is stable.
        var ordered = candidates
            .OrderByDescending(s => s.CreatedUtc)
            .ThenByDescending(s => s.SnapshotId, StringComparer.Ordinal)
            .ToList();

        var toDelete = policy.Kind switch
        {
            RetentionKind.KeepLastN => ordered.Skip(policy.KeepCount!.Value).ToList(),
            RetentionKind.DeleteOlderThanDays => ordered.Where(s => s.CreatedUtc < nowUtc.AddDays(-policy.MaxAgeDays!.Value)).ToList(),
            _ => new List<CommittedSnapshot>()
        };

        if (toDelete.Count == 0)
        {
            return new RetentionPlan { SurvivingSnapshotCount = candidates.Count };
        }

        // A snapshot whose manifest could not be read has an unknown age and unknown references:
        // deleting anything around it would be a guess.
        var unknown = candidates.Concat(survivors).FirstOrDefault(s => s.LiveHashes is null);
        if (unknown is not null)
        {
            return Abort(candidates,
                $"Snapshot '{unknown.SnapshotId}' could not be read or verified, so retention cannot tell which content is still in use.");
        }

        var deletedIds = toDelete.Select(s => s.SnapshotId).ToHashSet(StringComparer.Ordinal);
        var referencedByKept = candidates
            .Where(s => !deletedIds.Contains(s.SnapshotId))
            .Concat(survivors)
            .SelectMany(s => s.LiveHashes!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var releasedHashes = toDelete
            .SelectMany(s => s.LiveHashes!)
            .Where(h => !referencedByKept.Contains(h))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var releasedObjects = objects.Where(o => releasedHashes.Contains(o.Hash)).ToList();

        return new RetentionPlan
        {
            SnapshotsToDelete = toDelete.Select(s => s.SnapshotId).ToList(),
            ObjectsToDelete = releasedObjects.Select(o => o.Hash).ToList(),
            EstimatedReclaimedBytes = releasedObjects.Sum(o => o.SizeBytes),
            SurvivingSnapshotCount = candidates.Count - toDelete.Count
        };
    }

    private static RetentionPlan Abort(IReadOnlyList<CommittedSnapshot> candidates, string reason) => new()
    {
        Aborted = true,
        AbortReason = reason,
        SurvivingSnapshotCount = candidates.Count
    };
}
