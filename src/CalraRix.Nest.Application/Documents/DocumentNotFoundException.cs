using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>Thrown by reads that need an existing document row when the id has none.</summary>
public sealed class DocumentNotFoundException : Exception
{
    public DocumentNotFoundException(DocumentId id)
        : base($"Document {id} not found.")
    {
    }
}
