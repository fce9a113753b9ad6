/*
 * Immutable progress snapshot for a verification pass, giving files checked out of the total and
 * an optional current path.
 */
namespace CalraRix.Protection.Core.Verification;

public sealed record VerificationProgress
{
    public ProtectionPhase Phase { get; init; } = ProtectionPhase.Verifying;
    public int FilesChecked { get; init; }
    public int FilesTotal { get; init; }
    public string? CurrentPath { get; init; }
}
