namespace CalraRix.Protection.Core.Restore;

/// <summary>Status do job canônico de restauração (§16.11.3).</summary>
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
/// Política de colisão do destino (§16.11.5, §6.10). No MVP os override flags de exclusão
/// mútua colapsam em três políticas. O padrão é skip existing; rename é opcional; overwrite
/// só com flag explícita. <c>skipExistingFiles</c> proíbe override implícito (§9.9,
/// `restore.rules.json`) e é honrado como <see cref="SkipExisting"/> independente do resto
/// da política/caminho de execução; ativa o aviso estendido da confirmação (§17.2.7).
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
