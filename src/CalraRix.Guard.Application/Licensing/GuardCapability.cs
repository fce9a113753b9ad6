namespace CalraRix.Guard.Application.Licensing;

/// <summary>
/// The mutating operations a Guard workflow checks through <see cref="IGuardAccessPolicy"/>.
/// </summary>
public enum GuardCapability
{
    CreateJob,
    EditJob,
    DeleteJobData,
    CreateSnapshot,
    RunRetention,
}
