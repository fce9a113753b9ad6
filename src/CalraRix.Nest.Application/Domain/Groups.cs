namespace CalraRix.Nest.Domain.Groups;

/// <summary>Identity of a collection; stored as its hyphenated "D" GUID text.</summary>
public readonly record struct GroupId(Guid Value)
{
    public override string ToString() => Value.ToString("D");
}

/// <summary>A user-named collection of documents.</summary>
public sealed record Collection(GroupId Id, string Name);
