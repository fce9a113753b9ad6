/*
 * Enums for how deep a verification runs and its result, including a not-yet-verified state.
 */
namespace CalraRix.Protection.Core.Verification;

public enum VerificationLevel
{
    Quick,
    Full,
}

public enum VerificationOutcome
{
    NotVerified,
    Passed,
    Warning,
    Failed,
}
