/*
 * Record pairing a digest with its algorithm; Target defaults to manifest.json.
 */
namespace CalraRix.Protection.Core.Storage;

public sealed record ManifestHashFile
{
    public required string Algorithm { get; init; }
    public required string Digest { get; init; }
    public string Target { get; init; } = "manifest.json";
}
