using System;

namespace CalraRix.Licensing.Core;

/// <summary>
/// Thrown when a gated operation is invoked while the license state does not
/// grant full access.
/// </summary>
public sealed class OperationNotPermittedException : Exception
{
    /// <summary>
    /// Operation is only stored and put into the message; the status appears there by its enum
    /// name.
    /// </summary>
    public OperationNotPermittedException(string operation, LicenseStatus status)
        : base($"Operation '{operation}' is not permitted in license state '{status}'.")
    {
        Operation = operation;
        Status = status;
    }

    public string Operation { get; }

    public LicenseStatus Status { get; }
}
