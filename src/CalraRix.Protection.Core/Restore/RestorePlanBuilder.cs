using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Paths;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Restore;

/// <summary>
/// Turns a snapshot manifest and a selection into a <see cref="RestorePlan"/>: the destination of
/// each file and folder under the target folder, and the files whose content the archive no longer
/// holds. Nothing is written.
/// </summary>
public static class RestorePlanBuilder
{
    /// <summary>
    /// Plans the restore of <paramref name="selection"/> (relative paths of files or folders; empty
    /// selects the whole snapshot) into <paramref name="targetFolder"/>. A manifest path that would
    /// leave the target folder refuses the whole plan.
    /// </summary>
    public static RestorePlan Build(
        SnapshotManifest manifest,
        IReadOnlyList<string> selection,
        string targetFolder,
        CollisionPolicy collisionPolicy,
        IContentReader content)
    {
        var root = Path.GetFullPath(targetFolder);
        var selected = selection.Select(RelativePath.Normalize).ToList();
        var items = new List<RestorePlanItem>();
        var directories = new List<string>();
        var missing = new List<string>();

        foreach (var item in manifest.Items)
        {
            if (item.State == ItemChangeState.Deleted || !IsSelected(selected, item.Path))
            {
                continue;
            }

            // The manifest is read from disk, so a ".." in one of its paths is checked here rather
            // than trusted.
            var destination = Path.GetFullPath(Path.Combine(root, item.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!PathNesting.IsInside(destination, root))
            {
                throw new RestoreContainmentException(destination, root, detail: null);
            }

            if (item.Type == ItemType.Directory)
            {
                directories.Add(destination);
                continue;
            }

            // Missing content is listed instead of refusing the plan, so the rest of the selection
            // can still be restored.
            if (item.Hash is null || !content.Exists(item.Hash))
            {
                missing.Add(item.Path);
                continue;
            }

            items.Add(new RestorePlanItem
            {
                RelativePath = item.Path,
                Hash = item.Hash,
                DestinationPath = destination
            });
        }

        return new RestorePlan
        {
            SnapshotId = manifest.SnapshotId,
            TargetFolder = root,
            CollisionPolicy = collisionPolicy,
            Items = items,
            Directories = directories,
            MissingContent = missing
        };
    }

    private static bool IsSelected(List<string> selected, string path)
    {
        if (selected.Count == 0)
        {
            return true;
        }

        // A selected folder takes everything below it; the '/' check keeps "sub" from taking "subway".
        foreach (var entry in selected)
        {
            if (path.Equals(entry, StringComparison.OrdinalIgnoreCase)
                || (path.Length > entry.Length && path[entry.Length] == '/'
                    && path.StartsWith(entry, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }
}
