/*
 * Immutable positional record pairing a stored object's hash with its size in bytes.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record StoredObject(string Hash, long SizeBytes);
