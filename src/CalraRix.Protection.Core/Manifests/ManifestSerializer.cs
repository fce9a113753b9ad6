/*
 * Routes every manifest conversion, in both directions, through ArchiveJson, so output written
 * here reads back under the same serializer settings.
 */
namespace CalraRix.Protection.Core.Manifests;

using System;
using CalraRix.Protection.Core.Serialization;

/// <summary>Converts a manifest to and from UTF-8 JSON.</summary>
public static class ManifestSerializer
{
    public static byte[] SerializeToUtf8Bytes(SnapshotManifest manifest)
        => ArchiveJson.SerializeToUtf8Bytes(manifest);

    public static string Serialize(SnapshotManifest manifest)
        => ArchiveJson.Serialize(manifest);

    /// <summary>
    /// Takes raw UTF-8 bytes, the counterpart of SerializeToUtf8Bytes; the string overload below
    /// pairs with Serialize.
    /// </summary>
    public static SnapshotManifest Deserialize(ReadOnlySpan<byte> utf8Json)
        => ArchiveJson.Deserialize<SnapshotManifest>(utf8Json);

    public static SnapshotManifest Deserialize(string json)
        => ArchiveJson.Deserialize<SnapshotManifest>(json);
}
