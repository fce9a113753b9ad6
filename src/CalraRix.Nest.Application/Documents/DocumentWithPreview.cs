/*
 * Pairs a document record with a preview string.
 */
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

public sealed record DocumentWithPreview(DocumentRecord Document, string Preview);
