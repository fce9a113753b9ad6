using CalraRix.Licensing.Core;

namespace CalraRix.Nest.Application.Licensing;

/// <summary>
/// The single place that turns "what license do we currently have" into "what is this
/// operation allowed to do". Every capability follows whether the current license state
/// grants full access; <see cref="RequireWrite"/> throws
/// <see cref="OperationNotPermittedException"/> when it doesn't.
/// </summary>
public sealed class AppAccessPolicy : IAppAccessPolicy
{
    private readonly ILicenseStateProvider _stateProvider;

    public AppAccessPolicy(ILicenseStateProvider stateProvider)
    {
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
    }

    /// <summary>
    /// Each member reads the provider's current state on every access, so a license change applies
    /// at the next check.
    /// </summary>
    public LicenseStatus CurrentStatus => _stateProvider.Current.Status;

    public bool CanImportDocuments => _stateProvider.Current.GrantsFullAccess;

    public bool CanEditDocumentMetadata => _stateProvider.Current.GrantsFullAccess;

    public bool CanDeleteLibraryEntries => _stateProvider.Current.GrantsFullAccess;

    public bool CanRunOcr => _stateProvider.Current.GrantsFullAccess;

    public void RequireWrite(string operationName)
    {
        // Read once so the check and the exception report the same status even if the state
        // changes in between.
        LicenseStatus status = CurrentStatus;
        if (status.GrantsFullAccess())
        {
            return;
        }

        throw new OperationNotPermittedException(operationName, status);
    }
}
