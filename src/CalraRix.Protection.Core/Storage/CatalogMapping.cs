/*
 * Converts between domain objects and the forms stored in the archive. ToDescriptor and ToJob
 * mirror each other: the retention policy is flattened into three descriptor fields and rebuilt
 * from them, and exclusion rules become pattern strings and back. ToSnapshot builds a committed
 * snapshot from a manifest. The job and snapshot ids for that snapshot come from the caller rather
 * than the manifest. Every mapping is a direct field copy with no validation.
 */
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Verification;

namespace CalraRix.Protection.Core.Storage;

public static class CatalogMapping
{
    /// <summary>
    /// Maps a domain job to its archive descriptor. ProductHint is carried.
    /// </summary>
    public static JobDescriptor ToDescriptor(ProtectionJob job)
    {
        // Only each exclusion rule's Pattern is written, so any other state on an ExclusionRule
        // does not reach the descriptor.
        return new JobDescriptor
        {
            Id = job.Id,
            Name = job.Name,
            SourceRootPath = job.SourceRootPath,
            ArchiveRootPath = job.ArchiveRootPath,
            RetentionKind = job.Retention.Kind,
            RetentionCount = job.Retention.KeepCount,
            RetentionDays = job.Retention.MaxAgeDays,
            ExclusionPatterns = job.Exclusions.Select(e => e.Pattern).ToList(),
            ProductHint = job.ProductHint,
            CreatedUtc = job.CreatedUtc
        };
    }

    public static ProtectionJob ToJob(JobDescriptor descriptor)
    {
        // Each stored pattern becomes a new ExclusionRule in a freshly built list, so the job and
        // the descriptor do not share one list.
        return new ProtectionJob
        {
            Id = descriptor.Id,
            Name = descriptor.Name,
            SourceRootPath = descriptor.SourceRootPath,
            ArchiveRootPath = descriptor.ArchiveRootPath,
            Retention = new RetentionPolicy
            {
                Kind = descriptor.RetentionKind,
                KeepCount = descriptor.RetentionCount,
                MaxAgeDays = descriptor.RetentionDays
            },
            Exclusions = descriptor.ExclusionPatterns.Select(p => new ExclusionRule(p)).ToList(),
            ProductHint = descriptor.ProductHint,
            CreatedUtc = descriptor.CreatedUtc
        };
    }

    /// <summary>
    /// Status is always Committed and Verification always NotVerified, whatever the manifest holds.
    /// The six counts are copied one-to-one into the Summary.
    /// </summary>
    public static Snapshot ToSnapshot(SnapshotManifest manifest, string physicalJobId, string physicalSnapshotId)
    {
        return new Snapshot
        {
            Id = physicalSnapshotId,
            JobId = physicalJobId,
            ParentSnapshotId = manifest.ParentSnapshotId,
            CreatedUtc = manifest.CreatedUtc,
            Status = SnapshotStatus.Committed,
            Summary = new ChangeSummary
            {
                Added = manifest.Counts.Added,
                Modified = manifest.Counts.Modified,
                Deleted = manifest.Counts.Deleted,
                Unchanged = manifest.Counts.Unchanged,
                Skipped = manifest.Counts.Skipped,
                BytesAdded = manifest.Counts.BytesAdded
            },
            Verification = VerificationOutcome.NotVerified,
            ManifestFormatVersion = manifest.ManifestFormatVersion
        };
    }
}
