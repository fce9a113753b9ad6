using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core;

/// <summary>
/// The stateless library that runs protections. It keeps no state, exposes no two
/// implementations and does not route between them; the caller instantiates it. Its testable
/// abstraction is the file I/O interface, never the engine itself.
/// </summary>
public static class ProtectionEngine
{
    /// <summary>
    /// Library version string, kept separate from the archive and manifest format versions in
    /// ArchiveFormat.
    /// </summary>
    public const string Version = "1.0.0";
}

/// <summary>
/// Pipeline phase, with hashing/copying granularity per byte. The event stream uses a
/// per-stage summary (<see cref="ChangeSummary"/>), never a per-block one. It lives in the
/// core because it also feeds restore.
/// </summary>
public enum ProtectionPhase
{
    /// <summary>
    /// Members are declared in pipeline order; reordering changes their underlying int values.
    /// </summary>
    Validating,
    Scanning,
    Comparing,
    Hashing,
    Copying,
    WritingManifest,
    Committing,
    Verifying,
    Restoring,
    ApplyingRetention,
    CleaningTemp,
}
