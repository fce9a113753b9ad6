/*
 * Holds one extraction's status, text and engine name, plus an optional PDF title.
 */
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Documents;

public sealed record TextExtractionResult(
    TextExtractionStatus Status,
    string Text,
    string EngineName,
    string? PdfTitle = null);
