namespace CalraRix.Protection.Core.Identifiers;

/// <summary>
/// Geração de IDs externos (§13.19). UUIDv7/ULID: globalmente únicos e ordenáveis por
/// tempo, IDs formais do Core (proibido reutilizar IDs antigos). <c>int</c>/autoincremento
/// é só implementação interna dos catálogos e nunca aparece contratualmente.
/// </summary>
public interface IIdGenerator
{
    /// <summary>
    /// Each call must return a fresh, time-ordered id; an id that was used before must never come
    /// back.
    /// </summary>
    string NewId();
}
