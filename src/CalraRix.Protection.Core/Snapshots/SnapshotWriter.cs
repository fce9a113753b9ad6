using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Hashing;
using CalraRix.Protection.Core.Identifiers;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Snapshots;

/// <summary>
/// Builds a snapshot archive from a pre-computed change set: reads and hashes each added/modified file,
/// carries forward unchanged content, and commits the manifest. No archive-format logic lives here; all
/// format knowledge is behind <see cref="ISnapshotStore"/>.
/// </summary>
public sealed class SnapshotWriter
{
    private readonly ISnapshotStore _store;
    private readonly ISourceReader _sourceReader;
    private readonly IIdGenerator _idGenerator;
    private readonly TimeProvider _timeProvider;

    public SnapshotWriter(ISnapshotStore store, ISourceReader sourceReader, IIdGenerator? idGenerator = null, TimeProvider? timeProvider = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sourceReader = sourceReader ?? throw new ArgumentNullException(nameof(sourceReader));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The ULID generator shares the injected clock, so ids and CreatedUtc come from the same
        // time source.
        _idGenerator = idGenerator ?? new UlidIdGenerator(_timeProvider);
    }

    /// <summary>
    /// Captures a snapshot of <paramref name="job"/>'s source using the change set from a completed scan. A
    /// failure before the manifest is committed leaves the snapshot uncommitted.
    /// </summary>
    public SnapshotResult Write(
        ProtectionJob job,
        ChangeSet changes,
        string? parentSnapshotId,
        IProgress<SnapshotProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var snapshotId = _idGenerator.NewId();
        var createdUtc = _timeProvider.GetUtcNow().UtcDateTime;

        // Disposing the session without reaching Commit leaves the snapshot uncommitted, which is
        // how any exception or cancellation below avoids producing a Committed snapshot.
        using var writeSession = _store.BeginSnapshot(snapshotId);

        var items = new List<ManifestItem>();
        var warnings = new List<ProtectionWarning>(changes.Warnings);
        long bytesAdded = 0;
        long bytesProcessed = 0;
        int skipped = 0;

        // Directories first (dirs carried forward unchanged keep their recorded state).
        foreach (var directory in changes.Added.Concat(changes.Unchanged).Where(i => i.Type == ItemType.Directory))
        {
            items.Add(DirectoryItem(directory));
        }

        // Files carried forward from the previous manifest need no content read.
        foreach (var carried in changes.Unchanged.Where(i => i.Type == ItemType.File && i.IsCarriedForward))
        {
            // Carried-forward items always hold the hash copied from the previous manifest, so the
            // null-forgiving access relies on ChangeDetector having recorded one.
            items.Add(FileItem(carried, ItemChangeState.Unchanged, carried.Hash!));
        }

        // Files that need a read: newly added, modified, or rescanned by METADATA-ONLY MODE.
        var toWrite = changes.Added.Concat(changes.Modified).Concat(changes.Unchanged.Where(i => !i.IsCarriedForward))
            .Where(i => i.Type == ItemType.File)
            .ToList();

        var total = toWrite.Count;
        int done = 0;
        foreach (var file in toWrite)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Manifest paths use '/' separators; they are converted to the platform separator only
            // to open the file.
            var fullPath = Path.Combine(job.SourceRootPath, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            var observedState = _sourceReader.TryGetState(fullPath);
            if (observedState is null)
            {
                SkipFile(file, "read-error", "File could not be read; skipped.", ref skipped, items, warnings);
                continue;
            }

            // METADATA-ONLY MODE: the scan could not trust this file's size+mtime, but hashing the
            // content shows it really is unchanged — carry the previous snapshot's content forward instead of
            // re-extracting and re-storing the same bytes on every run.
            var previousHash = file.PreviousVersion?.Hash;
            // Verification applies only to items still marked Unchanged that have a previous hash;
            // added and modified files go straight to a full content write.
            bool carryForwardVerified = previousHash is not null && file.ChangeState == ItemChangeState.Unchanged;
            string? verifiedHash = null;
            if (carryForwardVerified)
            {
                var hashResult = TryComputeHash(fullPath);
                if (hashResult.Hash is null)
                {
                    SkipFile(file, IssueCode(hashResult.Issue), hashResult.Detail ?? "File could not be read; skipped.", ref skipped, items, warnings);
                    continue;
                }

                // The comparison ignores case so hex digests in either case match; on a mismatch
                // verifiedHash stays null and the file is written as new content below.
                if (string.Equals(hashResult.Hash, previousHash, StringComparison.OrdinalIgnoreCase))
                {
                    verifiedHash = hashResult.Hash;
                }
            }

            string contentHash;
            bool isNewContent = false;
            long bytesAdd = 0;

            // A null verifiedHash means the file is stored through PutContent, whose IsNew flag
            // tells whether the bytes were already in the store.
            if (verifiedHash is null)
            {
                var source = _sourceReader.Open(fullPath);
                if (source.Stream is null)
                {
                    SkipFile(file, IssueCode(source.Issue), source.Detail ?? "File could not be opened; skipped.", ref skipped, items, warnings);
                    continue;
                }

                ContentWriteResult contentResult;
                using (source.Stream)
                {
                    contentResult = writeSession.PutContent(source.Stream);
                }

                contentHash = contentResult.Hash;
                isNewContent = contentResult.IsNew;
                bytesAdd = contentResult.Length;
            }
            else
            {
                contentHash = verifiedHash;
            }

            // Re-check the source is unchanged since it was scanned; a mid-read edit must not produce a
            // torn snapshot.
            var updatedState = _sourceReader.TryGetState(fullPath);
            // This check runs after the content is stored, so a file edited mid-read may leave
            // stored bytes that no manifest item points to.
            if (updatedState is null || updatedState != observedState)
            {
                SkipFile(file, "changed-during-read", "File changed during the snapshot; skipped.", ref skipped, items, warnings);
                continue;
            }

            // The state comes from the hash actually stored, so a file the scan called modified
            // but whose content hashes the same is recorded as Unchanged.
            items.Add(FileItem(file, ResolveState(file, contentHash), contentHash, observedState));
            // Only bytes the store did not already hold are counted; deduplicated content adds
            // zero.
            if (isNewContent)
            {
                bytesAdded += bytesAdd;
            }

            // Skipped files leave done unchanged, so FilesProcessed can end below FilesTotal.
            done++;
            bytesProcessed += observedState.Size;
            progress?.Report(new SnapshotProgress
            {
                FilesProcessed = done,
                FilesTotal = total,
                BytesProcessed = bytesProcessed,
                CurrentPath = file.RelativePath
            });
        }

        // Deletions are recorded as tombstones.
        foreach (var deleted in changes.Deleted)
        {
            items.Add(Tombstone(deleted));
        }

        // This is the last cancellation point before Commit; once the manifest is committed the
        // write cannot be abandoned.
        cancellationToken.ThrowIfCancellationRequested();

        var manifest = new SnapshotManifest
        {
            SnapshotId = snapshotId,
            JobId = job.Id,
            ParentSnapshotId = parentSnapshotId,
            CreatedUtc = createdUtc,
            SourceRootDisplay = job.SourceRootPath,
            HashAlgorithm = ArchiveFormat.HashAlgorithm,
            EngineVersion = ProtectionEngine.Version,
            Counts = new ManifestCounts
            {
                Added = items.Count(i => i.Type == ItemType.File && i.State == ItemChangeState.Added),
                Modified = items.Count(i => i.Type == ItemType.File && i.State == ItemChangeState.Modified),
                Deleted = items.Count(i => i.State == ItemChangeState.Deleted),
                Unchanged = items.Count(i => i.Type == ItemType.File && i.State == ItemChangeState.Unchanged),
                Skipped = skipped,
                BytesAdded = bytesAdded
            },
            Items = items,
            Warnings = warnings
        };

        writeSession.Commit(manifest);

        return new SnapshotResult
        {
            SnapshotId = snapshotId,
            JobId = job.Id,
            ParentSnapshotId = parentSnapshotId,
            CreatedUtc = createdUtc,
            Status = SnapshotStatus.Committed,
            Summary = new ChangeSummary
            {
                Added = manifest.Counts.Added,
                Modified = manifest.Counts.Modified,
                Deleted = manifest.Counts.Deleted,
                Unchanged = manifest.Counts.Unchanged,
                Skipped = skipped,
                BytesAdded = bytesAdded
            },
            Warnings = warnings,
            IsSourceComplete = changes.IsSourceComplete
        };
    }

    /// <summary>
    /// With no previous hash the file is Added; otherwise the content hash alone decides between
    /// Unchanged and Modified, whatever size and mtime say.
    /// </summary>
    private static ItemChangeState ResolveState(SnapshotItem file, string contentHash)
    {
        var previous = file.PreviousVersion?.Hash;
        if (previous is null)
        {
            return ItemChangeState.Added;
        }

        return string.Equals(previous, contentHash, StringComparison.OrdinalIgnoreCase)
            ? ItemChangeState.Unchanged
            : ItemChangeState.Modified;
    }

    private (string? Hash, ScanIssue? Issue, string? Detail) TryComputeHash(string fullPath)
    {
        // Any IO or access error while hashing is turned into a ReadError result, so the caller
        // skips the file instead of failing the whole snapshot.
        var source = _sourceReader.Open(fullPath);
        if (source.Stream is null)
        {
            return (null, source.Issue, source.Detail);
        }

        try
        {
            using var stream = source.Stream;
            return (Sha256.ComputeHex(stream), null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, ScanIssue.ReadError, ex.Message);
        }
    }

    /// <summary>
    /// Size and time prefer the state seen just before the read, which the re-check has confirmed
    /// still holds.
    /// </summary>
    private static ManifestItem FileItem(SnapshotItem source, ItemChangeState state, string hash, SourceFileState? observed = null) => new()
    {
        Path = source.RelativePath,
        Type = ItemType.File,
        State = state,
        Size = observed?.Size ?? source.Size,
        LastWriteUtc = observed?.LastWriteUtc ?? source.LastWriteUtc,
        Hash = hash,
        Attributes = source.Attributes.Count > 0 ? source.Attributes : null
    };

    private static ManifestItem DirectoryItem(SnapshotItem source) => new()
    {
        Path = source.RelativePath,
        Type = ItemType.Directory,
        State = source.ChangeState,
        Attributes = source.Attributes.Count > 0 ? source.Attributes : null
    };

    private static ManifestItem Tombstone(SnapshotItem source) => new()
    {
        Path = source.RelativePath,
        Type = source.Type,
        State = ItemChangeState.Deleted
    };

    private static ProtectionWarning Skip(string path, string code, string message) => new()
    {
        Path = path,
        Code = code,
        Message = message
    };

    private static string IssueCode(ScanIssue? issue) => issue switch
    {
        ScanIssue.AccessDenied => "access-denied",
        ScanIssue.PathTooLong => "path-too-long",
        ScanIssue.ReparseSkipped => "reparse-skipped",
        _ => "read-error"
    };

    /// <summary>
    /// A file whose read failed, or that changed mid-read, is genuinely unreadable for this run
    /// (permissions, locked, torn). When a previous snapshot holds content for it, that content is carried
    /// forward rather than dropping the file: the backup never loses a file over a transient read failure.
    /// Only a file with no previous content at all is left out of the manifest.
    /// </summary>
    private static void SkipFile(
        SnapshotItem file, string code, string skipDetail, ref int skipped, List<ManifestItem> items, List<ProtectionWarning> warnings)
    {
        skipped++;
        var previous = file.PreviousVersion;
        if (previous is not null)
        {
            // The previous manifest entry is reused whole with only its state reset, keeping its
            // hash, size and time as they were.
            items.Add(previous with { State = ItemChangeState.Unchanged });
            warnings.Add(Skip(file.RelativePath, code, "Could not read the file's current content; kept the previously captured version."));
            return;
        }

        warnings.Add(Skip(file.RelativePath, code, skipDetail));
    }
}
