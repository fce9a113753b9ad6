using CalraRix.Licensing.Core;

namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// Guard's <see cref="IGuardAccessPolicy"/>, the place every workflow checks
/// before mutating: every <see cref="GuardCapability"/> is allowed only while
/// the current license state grants full access; otherwise only read-only
/// access remains.
/// </summary>
public sealed class GuardAccessPolicy : IGuardAccessPolicy
{
    private readonly ILicenseStateProvider _stateProvider;

    public GuardAccessPolicy(ILicenseStateProvider stateProvider)
    {
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
    }

    public LicenseStatus CurrentStatus => _stateProvider.Current.Status;

    public bool GrantsFullAccess => _stateProvider.Current.GrantsFullAccess;

    /// <summary>
    /// The capability argument is ignored; every capability rests on the single full-access flag.
    /// </summary>
    public bool IsAllowed(GuardCapability capability) => GrantsFullAccess;

    public void RequireCapability(GuardCapability capability)
    {
        // Reads the provider's cached state, so a license imported without a refresh is not seen
        // here.
        if (!GrantsFullAccess)
            throw new OperationNotPermittedException(capability.ToString(), CurrentStatus);
    }
}
