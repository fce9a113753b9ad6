namespace CalraRix.Nest.Application.Documents;

/// <summary>Number of documents loaded per page.</summary>
public static class DocumentPaging
{
    /// <summary>
    /// For example, 450 documents load as three pages of 200, 200 and 50.
    /// </summary>
    public const int PageSize = 200;
}

public enum DocumentSortField
{
    DateImported,
    DocumentDate,
    FileSize,
    Title,
}
