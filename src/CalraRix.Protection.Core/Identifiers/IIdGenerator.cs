namespace CalraRix.Protection.Core.Identifiers;

/// <summary>
/// Generation of external ids. UUIDv7/ULID: globally unique and sortable by time, the
/// formal ids of the Core (reusing old ids is forbidden). <c>int</c>/autoincrement is only
/// an internal detail of the catalogs and never appears in a contract.
/// </summary>
public interface IIdGenerator
{
    /// <summary>
    /// Each call must return a fresh, time-ordered id; an id that was used before must never come
    /// back.
    /// </summary>
    string NewId();
}
