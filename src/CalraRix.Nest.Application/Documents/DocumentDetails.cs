using System.Collections.Generic;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

/// <summary>Detail payload for a single document.</summary>
public sealed record DocumentDetails(
    DocumentRecord Document,
    string? ExtractedText,
    bool ExtractedTextTruncated,
    IReadOnlyList<DocumentId> DuplicateIds);
