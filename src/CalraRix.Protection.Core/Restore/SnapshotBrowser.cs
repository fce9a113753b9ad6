/*
 * Builds a new list of snapshot entries from a manifest, skipping items marked deleted and, when a
 * filter is given, items whose path does not contain it as a case-insensitive substring.
 */
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Restore;

/// <summary>Lists the items captured as live in a snapshot manifest, filtered by a path fragment.</summary>
public static class SnapshotBrowser
{
    public static IReadOnlyList<SnapshotEntry> ListLiveItems(SnapshotManifest manifest, string? filter = null)
    {
        var entries = new List<SnapshotEntry>();
        foreach (var item in manifest.Items)
        {
            if (item.State == ItemChangeState.Deleted)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(filter) &&
                item.Path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // An item with no recorded size appears with size zero.
            entries.Add(new SnapshotEntry(item.Path, item.Type, item.Size ?? 0, item.LastWriteUtc, item.Hash));
        }

        return entries;
    }
}
