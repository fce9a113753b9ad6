using System.IO.Compression;
using System.Text;
using CalraRix.Nest.Application.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Opens export archives as Deflate <c>.zip</c> files. Bytes are written to a sibling <c>.tmp</c> and only moved to
/// the target path on <see cref="IExportArchive.CommitAsync"/>: an uncommitted export has its
/// <c>.tmp</c> removed (best effort), never leaving a half-written archive at the chosen path.
/// </summary>
public sealed class ZipExportArchiveFactory : IExportArchiveFactory
{
    public Task<IExportArchive> CreateAsync(string targetFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetFilePath))
            throw new ArgumentException("Target file path is required.", nameof(targetFilePath));
        cancellationToken.ThrowIfCancellationRequested();

        var parent = Path.GetDirectoryName(targetFilePath);
        // A bare file name has no parent, and the temp file then lands in the current directory.
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        var tempPath = targetFilePath + ".tmp";
        // FileMode.Create truncates a stale .tmp left over from an earlier failed export.
        var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false);
        return Task.FromResult<IExportArchive>(new ZipExportArchive(zip, tempPath, targetFilePath));
    }
}

/// <summary>
/// Entries must be written one at a time: each entry stream has to be disposed before the next
/// CreateEntry in Create mode.
/// </summary>
internal sealed class ZipExportArchive : IExportArchive
{
    private readonly ZipArchive _zip;
    private readonly string _tempPath;
    private readonly string _finalPath;
    private bool _committed;
    private bool _disposed;

    public ZipExportArchive(ZipArchive zip, string tempPath, string finalPath)
    {
        _zip = zip ?? throw new ArgumentNullException(nameof(zip));
        _tempPath = tempPath ?? throw new ArgumentNullException(nameof(tempPath));
        _finalPath = finalPath ?? throw new ArgumentNullException(nameof(finalPath));
    }

    public async Task AddFileAsync(string entryPath, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entryPath);
        ArgumentNullException.ThrowIfNull(content);

        var entry = _zip.CreateEntry(NormalizeEntryPath(entryPath), CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await content.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
    }

    public async Task AddTextAsync(string entryPath, string content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entryPath);
        ArgumentNullException.ThrowIfNull(content);

        var entry = _zip.CreateEntry(NormalizeEntryPath(entryPath), CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        // The writer is disposed before the entry stream, so buffered text is flushed into the
        // entry.
        await using var writer = new StreamWriter(entryStream, new UTF8Encoding(false)); // no BOM
        await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Must be called at most once, and no entries may be added afterwards because the zip is
    /// already disposed.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // The zip must be disposed to flush the central directory before the .tmp file is moved into place.
        cancellationToken.ThrowIfCancellationRequested();
        _zip.Dispose();
        // Overwrite replaces an existing export at the chosen path only after the new archive is
        // complete.
        File.Move(_tempPath, _finalPath, overwrite: true);
        _committed = true;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed)
            return ValueTask.CompletedTask;
        _disposed = true;

        // Disposing an already committed zip again is a no-op, so this is harmless after
        // CommitAsync.
        _zip.Dispose();

        // CommitAsync moves the .tmp away, so there is nothing to delete in the committed path.
        if (!_committed)
        {
            try
            {
                File.Delete(_tempPath);
            }
            catch
            {
                // Best effort - a leftover .tmp is not corrupting anything.
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>A <c>.zip</c> interior path is URI-style, so <c>\</c> separators are normalized to <c>/</c>.</summary>
    private static string NormalizeEntryPath(string path) => path.Replace('\\', '/');
}
