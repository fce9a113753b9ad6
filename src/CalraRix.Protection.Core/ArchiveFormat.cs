namespace CalraRix.Protection.Core;

/// <summary>On-disk versions of the archive format.</summary>
public static class ArchiveFormat
{
    /// <summary>Format identifier in <c>archive.json</c>.</summary>
    public const string FormatName = "calrarix.protection.archive";

    /// <summary>Version of the archive layout (<c>archive.json</c>, objects, catalog).</summary>
    public const int ArchiveFormatVersion = 1;

    /// <summary>Version of the snapshot manifest (a field present in every version).</summary>
    public const int ManifestFormatVersion = 1;

    /// <summary>Hash algorithm of the content objects and of the manifest.</summary>
    public const string HashAlgorithm = "sha-256";
}
