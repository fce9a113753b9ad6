namespace CalraRix.Guard.Application.Jobs;

/// <summary>
/// The filesystem questions <see cref="JobService"/> asks while validating a job.
/// </summary>
public interface IJobPathProbe
{
    bool DirectoryExists(string path);

    bool FileExists(string path);

    bool CanCreateOrWrite(string path);

    bool IsProtectedSystemLocation(string path);
}
