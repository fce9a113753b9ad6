namespace CalraRix.Protection.Core;

/// <summary>Version on-disk do archive (formato §13–§19).</summary>
public static class ArchiveFormat
{
    /// <summary>Identificador do formato em <c>archive.json</c>.</summary>
    public const string FormatName = "calrarix.protection.archive";

    /// <summary>Versão do layout do archive (<c>archive.json</c>, objetos, catálogo).</summary>
    public const int ArchiveFormatVersion = 1;

    /// <summary>Versão do manifesto de snapshot (§15.4: campo presente em toda versão).</summary>
    public const int ManifestFormatVersion = 1;

    /// <summary>Algoritmo de hash dos objetos de conteúdo e do manifesto.</summary>
    public const string HashAlgorithm = "sha-256";
}
