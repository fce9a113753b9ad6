namespace CalraRix.Nest.Domain.Documents;

/// <summary>Category of a document. Stored as its integer value, so members keep their numbers.</summary>
public enum DocumentCategory
{
    Unclassified = 0,
    Invoice = 1,
    Receipt = 2,
    Contract = 3,
    Statement = 4,
    Letter = 5,
}

/// <summary>Guesses a category from words in a document's title.</summary>
public static class DocumentCategoryInference
{
    private static readonly (string Word, DocumentCategory Category)[] Keywords =
    [
        ("invoice", DocumentCategory.Invoice),
        ("receipt", DocumentCategory.Receipt),
        ("contract", DocumentCategory.Contract),
        ("agreement", DocumentCategory.Contract),
        ("statement", DocumentCategory.Statement),
        ("letter", DocumentCategory.Letter),
    ];

    /// <summary>
    /// The first keyword found in the title, ignoring case, decides; a title with none is
    /// Unclassified. For example, "ACME Invoice 2024-03" gives Invoice.
    /// </summary>
    public static DocumentCategory FromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return DocumentCategory.Unclassified;
        }

        foreach (var (word, category) in Keywords)
        {
            if (title.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                return category;
            }
        }

        return DocumentCategory.Unclassified;
    }
}
