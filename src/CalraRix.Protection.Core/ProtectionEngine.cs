using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Restore;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core;

/// <summary>
/// Core §16: a biblioteca stateless que executa proteções. Não mantém estado, não expõe
/// duas implementações nem roteia entre elas; é instanciada pelo chamador. Sua abstração
/// testável é a interface de I/O de arquivos, nunca o próprio engine.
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
/// Fase do pipeline com granularidade de hashing/cópia por byte (§16.10.2). O fluxo de
/// eventos usa resumo por etapa (<see cref="SnapshotSummary"/>), nunca por bloco. Fica no
/// core porque também alimenta a restauração (§16.11.2).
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
