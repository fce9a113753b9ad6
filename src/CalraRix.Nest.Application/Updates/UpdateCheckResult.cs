namespace CalraRix.Nest.Application.Updates;

/// <summary>
/// Outcome of one update check. <see cref="Failed"/> exists distinctly from
/// "up to date" so the UI can be honest about not having been able to reach the
/// release feed instead of silently claiming there's nothing newer.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    string? ReleaseNotesUrl = null)
{
    /// <summary>
    /// Only Available fills the latest version and URLs; they stay null here and in Failed.
    /// </summary>
    public static UpdateCheckResult UpToDate(string currentVersion) =>
        new(UpdateCheckStatus.UpToDate, currentVersion);

    public static UpdateCheckResult Available(
        string currentVersion,
        string latestVersion,
        string downloadUrl,
        string releaseNotesUrl) =>
        new(UpdateCheckStatus.UpdateAvailable, currentVersion, latestVersion, downloadUrl, releaseNotesUrl);

    /// <summary>
    /// The current version is kept so the UI can still show what is installed when the check fails.
    /// </summary>
    public static UpdateCheckResult Failed(string currentVersion) =>
        new(UpdateCheckStatus.Failed, currentVersion);
}
