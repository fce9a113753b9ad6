/*
 * Immutable warning record: its path, code and message must all be set when it is created.
 */
namespace CalraRix.Protection.Core;

public sealed record ProtectionWarning
{
    public required string Path { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
}
