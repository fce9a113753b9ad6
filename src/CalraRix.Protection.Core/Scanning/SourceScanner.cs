using System.IO.Enumeration;
using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Jobs;
using CalraRix.Protection.Core.Snapshots;

namespace CalraRix.Protection.Core.Scanning;

/// <summary>
/// Walks a source root through <see cref="IScanFileSystem"/> and lists every file and directory
/// as a forward-slash relative path. Excluded items are left out, reparse points are never
/// followed, and a directory that cannot be listed is reported instead of failing the scan.
/// </summary>
public sealed class SourceScanner
{
    private readonly IScanFileSystem _fileSystem;

    public SourceScanner(IScanFileSystem fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public SourceScanResult Scan(
        string sourceRootPath,
        IReadOnlyList<ExclusionRule> exclusions,
        IProgress<SnapshotProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var items = new List<ScannedItem>();
        var warnings = new List<ProtectionWarning>();
        var unreadable = new List<string>();
        var patterns = exclusions.Select(e => e.Pattern.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0).ToList();

        // Depth-first with an explicit stack; each entry is (full path, relative path).
        var pending = new Stack<(string FullPath, string RelativePath)>();
        pending.Push((sourceRootPath, string.Empty));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directoryPath, directoryRelative) = pending.Pop();
            var listing = _fileSystem.List(directoryPath);
            if (listing.Issue is not null)
            {
                // Everything below stays unknown, so the change detector carries it forward.
                unreadable.Add(directoryRelative);
                warnings.Add(Warning(directoryRelative, listing.Issue, listing.IssueDetail ?? "Folder could not be read."));
                continue;
            }

            // Ordinal order, so one tree gives the same item order whatever order the file system lists in.
            foreach (var entry in listing.Entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var relative = directoryRelative.Length == 0 ? entry.Name : directoryRelative + "/" + entry.Name;
                // Exclusions come first, so an excluded item never raises a warning.
                if (IsExcluded(patterns, entry.Name, relative))
                {
                    continue;
                }

                if (entry.Issue is not null)
                {
                    unreadable.Add(relative);
                    warnings.Add(Warning(relative, entry.Issue, entry.IssueDetail ?? "Item could not be read."));
                    continue;
                }

                // A link can lead out of the source root or back into it, so it is never followed.
                if (entry.IsReparsePoint)
                {
                    warnings.Add(Warning(relative, ScanIssue.ReparseSkipped, "Links and junctions are not followed; skipped."));
                    continue;
                }

                items.Add(new ScannedItem
                {
                    RelativePath = relative,
                    Type = entry.IsDirectory ? ItemType.Directory : ItemType.File,
                    Size = entry.IsDirectory ? 0 : entry.Size,
                    LastWriteUtc = entry.LastWriteUtc,
                    Attributes = entry.Attributes
                });

                if (entry.IsDirectory)
                {
                    pending.Push((entry.FullPath, relative));
                }
            }
        }

        return new SourceScanResult
        {
            Items = items,
            Warnings = warnings,
            UnreadableDirectories = unreadable,
            IsComplete = unreadable.Count == 0
        };
    }

    private static bool IsExcluded(List<string> patterns, string name, string relativePath)
    {
        // A pattern with a '/' names a place in the tree; one without matches a name at any depth.
        foreach (var pattern in patterns)
        {
            var candidate = pattern.Contains('/') ? relativePath : name;
            if (FileSystemName.MatchesSimpleExpression(pattern, candidate, ignoreCase: true))
            {
                return true;
            }
        }

        return false;
    }

    private static ProtectionWarning Warning(string path, ScanIssue? issue, string message) => new()
    {
        Path = path,
        Code = issue switch
        {
            ScanIssue.AccessDenied => "access-denied",
            ScanIssue.PathTooLong => "path-too-long",
            ScanIssue.ReparseSkipped => "reparse-skipped",
            _ => "read-error"
        },
        Message = message
    };
}
