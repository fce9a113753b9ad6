using System.Collections.Generic;
using CalraRix.Protection.Core.Paths;

namespace CalraRix.Protection.Core.Jobs;

/// <summary>
/// Validation of a protection job's folder pair. This is the submit-time gate that runs
/// before any service method sees the job.
///
/// Each check runs twice. It runs once on the paths as written and once on the physical
/// paths from <see cref="PhysicalPath.Resolve"/>. The pair is rejected when the source and
/// archive are the same folder, or when either one is nested inside the other.
/// </summary>
public static class ProtectionJobValidation
{
    /// <summary>
    /// Validates a source → archive folder pair and returns every problem at once.
    /// Empty list = valid.
    /// </summary>
    public static IReadOnlyList<JobPathIssue> ValidatePaths(string sourceRootPath, string archiveRootPath)
    {
        var issues = new List<JobPathIssue>();

        // Both inputs are resolved once up front. Every check below then runs on the raw form and
        // on the physical form, so two spellings of one folder cannot slip past.
        string source  = PhysicalPath.Resolve(sourceRootPath);
        string archive = PhysicalPath.Resolve(archiveRootPath);

        // Same folder is wrong no matter how the two paths are written.
        if (PathNesting.IsSameLocation(sourceRootPath, archiveRootPath)
         || PathNesting.IsSameLocation(source, archive))
        {
            // Reported alone. In that case the list never also holds a nesting issue.
            issues.Add(JobPathIssue.SourceEqualsArchive);
            return issues; // the other two checks are meaningless once they are one folder
        }

        // Backup output would end up inside the data being backed up.
        if (PathNesting.IsInside(archiveRootPath, sourceRootPath) || PathNesting.IsInside(archive, source))
            issues.Add(JobPathIssue.ArchiveInsideSource);

        // The data being backed up lives inside the backup destination.
        if (PathNesting.IsInside(sourceRootPath, archiveRootPath) || PathNesting.IsInside(source, archive))
            issues.Add(JobPathIssue.SourceInsideArchive);

        // Empty means valid. Otherwise ArchiveInsideSource comes before SourceInsideArchive when
        // both are present.
        return issues;
    }
}
