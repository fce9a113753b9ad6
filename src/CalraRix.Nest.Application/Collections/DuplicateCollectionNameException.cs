/*
 * Exception for a clashing collection name; Name keeps the raw value apart from the message.
 */
namespace CalraRix.Nest.Application.Collections;

public sealed class DuplicateCollectionNameException : Exception
{
    public DuplicateCollectionNameException(string name)
        : base($"A collection named '{name}' already exists.") => Name = name;

    public string Name { get; }
}
