namespace CalraRix.Nest.Domain.Documents;

/// <summary>
/// Identity of a document in the library. Stored as text in its hyphenated "D" form, which also
/// names the managed file and the thumbnail.
/// </summary>
public readonly record struct DocumentId(Guid Value)
{
    public static DocumentId New() => new(Guid.NewGuid());

    public static DocumentId Parse(string text) => new(Guid.Parse(text));

    public override string ToString() => Value.ToString("D");
}
