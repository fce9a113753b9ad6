namespace CalraRix.Protection.Core.Scanning;

using System;
using System.Collections.Generic;
using CalraRix.Protection.Core.Snapshots;

/// <summary>
///     A single file or directory discovered during a volume scan.
/// </summary>
public sealed record ScannedItem
{
    public required string RelativePath { get; init; }

    public required ItemType Type { get; init; }

    public long Size { get; init; }

    public DateTime LastWriteUtc { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so separate lists with equal contents
    /// differ.
    /// </summary>
    public IReadOnlyList<string> Attributes { get; init; } = Array.Empty<string>();
}
