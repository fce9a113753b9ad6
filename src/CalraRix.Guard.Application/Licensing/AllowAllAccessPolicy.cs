using CalraRix.Licensing.Core;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// Allows everything, always. Used as the default where no access policy is
/// supplied; <see cref="GuardAccessPolicy"/> is the one that gates work on
/// license status.
/// </summary>
public sealed class AllowAllAccessPolicy : IGuardAccessPolicy
{
    public static readonly AllowAllAccessPolicy Instance = new();

    /// <summary>
    /// Reports Licensed so that anything showing this status shows no license notice.
    /// </summary>
    public LicenseStatus CurrentStatus => LicenseStatus.Licensed;

    public bool GrantsFullAccess => true;

    public bool IsAllowed(GuardCapability capability) => true;

    public void RequireCapability(GuardCapability capability)
    {
    }
}
