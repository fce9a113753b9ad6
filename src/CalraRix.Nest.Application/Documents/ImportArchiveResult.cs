namespace CalraRix.Nest.Application.Documents;

/// <summary>Outcome of a folder-archive import.</summary>
public sealed record ImportArchiveResult(
    int ImportedCount,
    int DuplicateCount,
    int FailedCount,
    string DuplicatesFolder,
    string FailedFolder);
