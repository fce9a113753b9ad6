namespace CalraRix.Nest.Application.Updates;

// Application-layer port for the "Check for Updates" manual
// action. Reads a release manifest endpoint for the latest release
// and reports whether the running Nest build is older than
// the published one. The default Infrastructure adapter is HTTP only;
// a no-op adapter is wired in when the manifest URL is empty (the user
// hasn't configured one yet) so the manual button can answer "not
// configured" without paging the network.
public interface IUpdateChecker
{
    /// <summary>
    /// Failure is reported as UpdateCheckStatus.Failed rather than as a thrown exception.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    /// <summary>
    /// Covers a check that produced no answer, such as a manifest that could not be read.
    /// </summary>
    Failed
}
