using System.Buffers;
using System.Security.Cryptography;
using CalraRix.Protection.Core;
using CalraRix.Protection.Core.Hashing;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Serialization;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.LocalStore;

/// <summary>
/// Write session for one snapshot. Content objects are written as soon as they are hashed, so an
/// abandoned run leaves only reusable content and orphaned objects — never a queryable
/// snapshot. Commit is the single point at which the snapshot becomes real.
/// </summary>
public sealed class LocalSnapshotWriteSession : ISnapshotWriteSession
{
    /// <summary>
    /// 81920 bytes per read keeps the pooled buffer under the large object heap threshold; the pool
    /// may return a larger array, which the copy loop uses in full.
    /// </summary>
    private const int BufferSize = 81920;

    private readonly LocalArchivePaths _paths;
    private readonly string _workspace;
    private IDisposable? _lockLease;
    private bool _committed;

    internal LocalSnapshotWriteSession(
        LocalArchivePaths paths, string snapshotId, string workspace, IDisposable lockLease)
    {
        _paths = paths;
        SnapshotId = snapshotId;
        _workspace = workspace;
        _lockLease = lockLease;
    }

    public string SnapshotId { get; }

    /// <summary>
    /// Streaming content-addressed write: hashes while writing, then publishes the object under
    /// its content path. A hash already present is a reuse, not a new object, so repeated
    /// commits with unchanged content add nothing.
    /// </summary>
    public ContentWriteResult PutContent(Stream content)
    {
        var incoming = Path.Combine(_workspace, "incoming");
        Directory.CreateDirectory(incoming);
        // A fresh GUID name with CreateNew means concurrent writes in the same workspace never
        // share a temp file; a collision throws instead of overwriting.
        var temp = Path.Combine(incoming, Guid.NewGuid().ToString("N") + ".tmp");

        string hash;
        long length = 0;
        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
                try
                {
                    int read;
                    // An empty stream exits at once and still yields an object: the SHA-256 of
                    // zero bytes, with Length 0.
                    while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Hashing and writing the same slice keeps the digest and the file in
                        // step, so the hash names exactly the bytes copied.
                        hasher.AppendData(buffer, 0, read);
                        output.Write(buffer, 0, read);
                        length += read;
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                // Always durably flush and close the temporary object file before publication,
                // independent of how the source content stream was produced.
                output.Flush(flushToDisk: true);
            }

            // Lowercase hex so the hash compares ordinally with the verifier's output and maps to
            // one content path regardless of case.
            hash = Convert.ToHexStringLower(hasher.GetHashAndReset());
        }

        // Runs after the output stream is closed, so the re-read sees the flushed file and not
        // buffered data.
        VerifyWrittenObject(temp, hash);

        var destination = _paths.ContentObjectFile(hash);
        // A duplicate hash keeps the first stored object; the verified temp copy is dropped and
        // IsNew is false so callers count reuse, not growth.
        if (File.Exists(destination))
        {
            // Content-addressed: identical hash means identical bytes, and these bytes were just
            // verified against the expected hash. The existing object is authoritative.
            File.Delete(temp);
            return new ContentWriteResult { Hash = hash, IsNew = false, Length = length };
        }

        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // The move happens only after verification, so a content path never holds bytes that
        // failed the hash check.
        File.Move(temp, destination);
        return new ContentWriteResult { Hash = hash, IsNew = true, Length = length };
    }

    public void Commit(SnapshotManifest manifest)
    {
        // Checked first so a missing object throws before any manifest, status or rename step,
        // leaving the workspace to be discarded.
        ValidateReferencedObjectsExist(manifest);

        // Load-bearing order: the manifest is written and hashed BEFORE the snapshot directory is
        // renamed into snapshots/. Until that rename succeeds the snapshot is still in the
        // workspace and therefore not part of the archive.
        var manifestBytes = ManifestSerializer.SerializeToUtf8Bytes(manifest);
        var manifestPath = Path.Combine(_workspace, "manifest.json");
        File.WriteAllBytes(manifestPath, manifestBytes);

        // The digest is taken over the exact bytes written to manifest.json, so re-hashing that
        // file on disk must reproduce it.
        var manifestHash = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
        var hashFile = new ManifestHashFile { Algorithm = ArchiveFormat.HashAlgorithm, Digest = manifestHash };
        File.WriteAllBytes(
            Path.Combine(_workspace, "manifest.hash"), ArchiveJson.SerializeToUtf8Bytes(hashFile));

        File.WriteAllBytes(
            Path.Combine(_workspace, "changes.json"),
            ArchiveJson.SerializeToUtf8Bytes(BuildChanges(manifest)));

        var status = new SnapshotStatusFile
        {
            State = "committed",
            SnapshotId = manifest.SnapshotId,
            JobId = manifest.JobId,
            CreatedUtc = manifest.CreatedUtc
        };
        File.WriteAllBytes(
            Path.Combine(_workspace, "status.json"), ArchiveJson.SerializeToUtf8Bytes(status));

        // Anything still in incoming/ is a leftover temporary file: discard it rather than
        // committing it with the snapshot.
        var incoming = Path.Combine(_workspace, "incoming");
        if (Directory.Exists(incoming))
        {
            Directory.Delete(incoming, true);
        }

        var finalDirectory = _paths.SnapshotDirectory(manifest.JobId, manifest.SnapshotId);
        // Only the parent is created; Directory.Move fails if finalDirectory already exists, so an
        // existing snapshot is not replaced.
        Directory.CreateDirectory(_paths.SnapshotsRoot(manifest.JobId));

        // The actual commit: a single directory rename surfaces a complete, internally consistent
        // snapshot. Existing snapshots are never mutated here.
        Directory.Move(_workspace, finalDirectory);
        // Set only after the move succeeds; if Move throws, Dispose still abandons the workspace.
        _committed = true;
    }

    public void Abandon()
    {
        // After commit the workspace path no longer exists and must not be deleted, since the
        // directory now lives under snapshots/.
        if (_committed)
        {
            return;
        }

        try
        {
            if (Directory.Exists(_workspace))
            {
                Directory.Delete(_workspace, recursive: true);
            }
        }
        catch
        {
            // Best effort: a stale workspace is inert, it never reaches snapshots/.
        }
    }

    public void Dispose()
    {
        if (!_committed)
        {
            // Runs before the lock is released so no other session can take the lock while this
            // workspace is still being removed.
            Abandon();
        }

        // Nulling the lease makes a second Dispose a no-op.
        _lockLease?.Dispose();
        _lockLease = null;
    }

    /// <summary>
    /// Re-hash the temp file from disk before publishing it. The caller's expected hash was
    /// computed in memory while the bytes were being read; this checks the bytes that actually
    /// landed on disk, catching a torn or altered write before the object becomes visible.
    /// </summary>
    private static void VerifyWrittenObject(string tempFile, string expectedHash)
    {
        string actual;
        // FileShare.None stops another writer from changing the temp file while it is being
        // re-hashed.
        using (var stream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            actual = Sha256.ComputeHex(stream);
        }

        if (!string.Equals(actual, expectedHash, StringComparison.Ordinal))
        {
            try
            {
                // Cleanup is best effort; a delete failure must not hide the verification error
                // thrown next.
                File.Delete(tempFile);
            }
            catch
            {
            }

            throw new ObjectWriteVerificationException(expectedHash, actual);
        }
    }

    private void ValidateReferencedObjectsExist(SnapshotManifest manifest)
    {
        // A snapshot must never be committed if any file item references a content hash for
        // which no object file exists.
        foreach (var item in manifest.Items)
        {
            // Directories, deleted items and items with no hash have no stored object, so only
            // live files with a hash are checked.
            if (item.Type != ItemType.File || item.State == ItemChangeState.Deleted || item.Hash is null)
            {
                continue;
            }

            if (!File.Exists(_paths.ContentObjectFile(item.Hash)))
            {
                throw new SnapshotCommitValidationException(
                    manifest.JobId, manifest.SnapshotId, item.Hash, item.Path);
            }
        }
    }

    private static SnapshotChangesFile BuildChanges(SnapshotManifest manifest)
    {
        IReadOnlyList<string> PathsInState(ItemChangeState state) => manifest.Items
            .Where(i => i.State == state && i.Type == ItemType.File)
            .Select(i => i.Path)
            .ToList();

        return new SnapshotChangesFile
        {
            Counts = manifest.Counts,
            Added = PathsInState(ItemChangeState.Added),
            Modified = PathsInState(ItemChangeState.Modified),
            Deleted = manifest.Items
                .Where(i => i.State == ItemChangeState.Deleted)
                .Select(i => i.Path)
                .ToList(),
            Warnings = manifest.Warnings
        };
    }
}
