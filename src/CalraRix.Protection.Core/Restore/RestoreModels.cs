namespace CalraRix.Protection.Core.Restore;

/// <summary>Status of the canonical restore job.</summary>
public enum RestoreStatus
{
    NotStarted,
    Planning,
    WaitingForConfirmation,
    ValidatingContent,
    Restoring,
    Completed,
    CompletedWithWarnings,
    Failed,
    Cancelled,
}

/// <summary>
/// Collision policy at the destination. The mutually exclusive override flags collapse
/// into three policies. The default is skip existing; rename is optional; overwrite only
/// with an explicit flag. <c>skipExistingFiles</c> forbids an implicit override
/// (`restore.rules.json`) and is honoured as <see cref="SkipExisting"/> regardless of the rest
/// of the policy/execution path; it turns on the extended confirmation warning.
/// </summary>
public enum CollisionPolicy
{
    /// <summary>
    /// Declared first, so default(CollisionPolicy) is SkipExisting, which is the documented
    /// default.
    /// </summary>
    SkipExisting,
    Rename,
    Overwrite,
}
