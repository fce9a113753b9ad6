using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Domain.Search;

/// <summary>Text typed into search.</summary>
public sealed record SearchQuery(string Text);

/// <summary>One hit from the search index: the document, a text snippet around the match and its rank score.</summary>
public sealed record SearchResult(DocumentId DocumentId, string Snippet, double Score);
