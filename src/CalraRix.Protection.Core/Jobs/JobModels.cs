/*
 * Enums naming a job's retention rule and the ways its source and archive paths can overlap.
 */
namespace CalraRix.Protection.Core.Jobs;

public enum RetentionKind
{
    KeepAll,
    KeepLastN,
    DeleteOlderThanDays,
}

public enum JobPathIssue
{
    SourceEqualsArchive,
    ArchiveInsideSource,
    SourceInsideArchive,
}
