/*
 * Immutable record reporting one content write: its hash, a new-or-not flag and its length.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record ContentWriteResult
{
    public required string Hash { get; init; }
    public required bool IsNew { get; init; }
    public required long Length { get; init; }
}
