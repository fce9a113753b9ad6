using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Persistent store for the user's license token.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// Returns a StoredLicense rather than a nullable, unlike ITrialStateStore.LoadAsync.
    /// </summary>
    Task<StoredLicense> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(string licenseToken, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
