using CalraRix.Licensing.Core;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// The gate every Guard workflow asks before it changes an archive.
/// </summary>
public interface IGuardAccessPolicy
{
    LicenseStatus CurrentStatus { get; }

    bool GrantsFullAccess { get; }

    bool IsAllowed(GuardCapability capability);

    /// <exception cref="OperationNotPermittedException">The capability is not allowed.</exception>
    void RequireCapability(GuardCapability capability);
}
