using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Scanning;

/// <summary>
/// Classifies a current source scan against an existing snapshot. A file is
/// unchanged when size and modification time both match; otherwise it is modified.
/// Deletions are detected from the previous manifest and tombstoned in the next one.
/// Pure function over manifests — no source I/O.
/// </summary>
public static class ChangeDetector
{
    public static ChangeSet Compare(SnapshotManifest? previous, SourceScanResult current)
    {
        // Path matching ignores case throughout, so two items differing only by case count as the
        // same item.
        var prevFiles = new Dictionary<string, ManifestItem>(StringComparer.OrdinalIgnoreCase);
        var prevDirs = new Dictionary<string, ManifestItem>(StringComparer.OrdinalIgnoreCase);
        if (previous is not null)
        {
            foreach (var item in previous.Items)
            {
                // Items already deleted in the previous snapshot are not "current".
                if (item.State == ItemChangeState.Deleted)
                {
                    // Without this skip, tombstones from the previous snapshot would be tombstoned
                    // again each run.
                    continue;
                }

                if (item.Type == ItemType.File)
                {
                    // If a path appears more than once, the last entry wins.
                    prevFiles[item.Path] = item;
                }
                else
                {
                    prevDirs[item.Path] = item;
                }
            }
        }

        var added = new List<SnapshotItem>();
        var modified = new List<SnapshotItem>();
        var deleted = new List<SnapshotItem>();
        var unchanged = new List<SnapshotItem>();

        var currentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytesAdded = 0;

        foreach (var item in current.Items)
        {
            if (item.Type == ItemType.Directory)
            {
                currentDirs.Add(item.RelativePath);
                if (prevDirs.ContainsKey(item.RelativePath))
                {
                    unchanged.Add(DirectoryItem(item, ItemChangeState.Unchanged));
                }
                else
                {
                    added.Add(DirectoryItem(item, ItemChangeState.Added));
                }

                continue;
            }

            currentFiles.Add(item.RelativePath);
            if (prevFiles.TryGetValue(item.RelativePath, out var prev))
            {
                // Timestamps must be exactly equal; any difference at all, even in precision,
                // marks the file Modified.
                if (prev.Size == item.Size && prev.LastWriteUtc == item.LastWriteUtc)
                {
                    // Size+mtime identical -> unchanged; carry the recorded hash forward.
                    unchanged.Add(FileItem(item, ItemChangeState.Unchanged, prev.Hash, prev));
                }
                else
                {
                    modified.Add(FileItem(item, ItemChangeState.Modified, hash: null, prev));
                    // This is an estimate made before deduplication; the writer reports the bytes
                    // actually stored.
                    bytesAdded += item.Size;
                }
            }
            else
            {
                added.Add(FileItem(item, ItemChangeState.Added, hash: null));
                bytesAdded += item.Size;
            }
        }

        // Everything that existed before and no longer does is recorded as deleted, unless its
        // parent directory could not be enumerated this scan — then it is carried forward (unchanged)
        // instead: a transient enumeration failure must not produce a "deletion" that would lose the file
        // from the backup.
        var unknownPrefixes = current.UnreadableDirectories;
        // Files that vanished are checked before directories, and the two loops do not depend on
        // each other.
        foreach (var (path, prevItem) in prevFiles)
        {
            if (currentFiles.Contains(path))
            {
                continue;
            }

            if (IsUnderUnknownSubtree(unknownPrefixes, path))
            {
                unchanged.Add(CarryForward(prevItem, ItemType.File));
            }
            else
            {
                deleted.Add(Tombstone(prevItem.Path, ItemType.File));
            }
        }

        foreach (var (path, prevItem) in prevDirs)
        {
            if (currentDirs.Contains(path))
            {
                continue;
            }

            if (IsUnderUnknownSubtree(unknownPrefixes, path))
            {
                unchanged.Add(CarryForward(prevItem, ItemType.Directory));
            }
            else
            {
                deleted.Add(Tombstone(prevItem.Path, ItemType.Directory));
            }
        }

        var summary = new ChangeSummary
        {
            Added = added.Count,
            Modified = modified.Count,
            Deleted = deleted.Count,
            Unchanged = unchanged.Count,
            Skipped = current.Warnings.Count,
            BytesAdded = bytesAdded
        };

        return new ChangeSet
        {
            Added = added,
            Modified = modified,
            Deleted = deleted,
            Unchanged = unchanged,
            Warnings = current.Warnings,
            Summary = summary,
            IsSourceComplete = current.IsComplete
        };
    }

    private static SnapshotItem FileItem(ScannedItem source, ItemChangeState state, string? hash, ManifestItem? previous = null) => new()
    {
        RelativePath = source.RelativePath,
        Type = ItemType.File,
        ChangeState = state,
        Size = source.Size,
        LastWriteUtc = source.LastWriteUtc,
        Hash = hash,
        Attributes = source.Attributes,
        PreviousVersion = previous
    };

    private static SnapshotItem DirectoryItem(ScannedItem source, ItemChangeState state) => new()
    {
        RelativePath = source.RelativePath,
        Type = ItemType.Directory,
        ChangeState = state,
        Attributes = source.Attributes
    };

    /// <summary>True when <paramref name="path"/> is at or below one of the unreadable-directory prefixes.</summary>
    private static bool IsUnderUnknownSubtree(IReadOnlyList<string> unknownPrefixes, string path)
    {
        foreach (var prefix in unknownPrefixes)
        {
            if (prefix.Length == 0)
            {
                // An empty prefix means the root itself could not be read, so every path is
                // treated as unknown.
                return true;
            }

            if (path.Length == prefix.Length && path.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The separator check stops a prefix such as "a/b" from matching a sibling like
            // "a/bc".
            if (path.Length > prefix.Length
                && path[prefix.Length] == '/'
                && path.AsSpan(0, prefix.Length).Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-records an item exactly as the previous snapshot held it, as no-change (used when its parent
    /// directory could not be enumerated this run, so its real current state is unknown).
    /// </summary>
    private static SnapshotItem CarryForward(ManifestItem previous, ItemType type)
    {
        return new SnapshotItem
        {
            RelativePath = previous.Path,
            Type = type,
            ChangeState = ItemChangeState.Unchanged,
            Size = previous.Size ?? 0,
            LastWriteUtc = previous.LastWriteUtc ?? default,
            Hash = previous.Hash,
            Attributes = previous.Attributes ?? [],
            IsCarriedForward = true
        };
    }

    private static SnapshotItem Tombstone(string relativePath, ItemType type) => new()
    {
        RelativePath = relativePath,
        Type = type,
        ChangeState = ItemChangeState.Deleted
    };
}
