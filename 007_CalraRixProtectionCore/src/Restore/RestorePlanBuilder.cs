using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Paths;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Restore;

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
