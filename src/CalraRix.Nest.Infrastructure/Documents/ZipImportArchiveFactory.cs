/*
 * Opens .zip/.nest archives read-only for import. The factory checks the path and opens the file,
 * and the resulting ZipArchive takes ownership of the file stream. The archive object then serves
 * entries either as whole UTF-8 text, capped at 64 MiB, or as raw streams. Both kinds of lookup
 * accept backslash or slash separators. Disposing it closes the zip and the underlying file.
 */
using System.IO.Compression;
using System.Text;
using CalraRix.Nest.Application.Documents;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>Reads <c>.zip</c>/<c>.nest</c> archives opened by the import inspection services.</summary>
public sealed class ZipImportArchiveFactory : IImportArchiveFactory
{
    public Task<IImportArchive> OpenAsync(string archiveFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(archiveFilePath))
            throw new ArgumentException("Archive file path is required.", nameof(archiveFilePath));
        if (!File.Exists(archiveFilePath))
            throw new FileNotFoundException("Archive not found.", archiveFilePath);
        cancellationToken.ThrowIfCancellationRequested();

        // FileShare.Read lets other readers open the same file while the archive holds it.
        var stream = new FileStream(archiveFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipArchive zip;
        // If the ZipArchive constructor throws, for example on a file that is not a valid zip,
        // nothing owns the stream yet, so it is disposed before the exception is rethrown.
        try
        {
            zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        return Task.FromResult<IImportArchive>(new ZipImportArchive(zip));
    }
}

internal sealed class ZipImportArchive : IImportArchive
{
    // Generous ceiling for a single text entry; manifest.json and friends are kilobytes.
    private const long MaxTextEntryBytes = 64L * 1024 * 1024;

    private readonly ZipArchive _zip;

    public ZipImportArchive(ZipArchive zip)
    {
        _zip = zip ?? throw new ArgumentNullException(nameof(zip));
    }

    /// <summary>
    /// Returns null for a missing entry rather than throwing.
    /// </summary>
    public async Task<string?> ReadTextAsync(string entryPath, CancellationToken cancellationToken = default)
    {
        var entry = FindEntry(entryPath);
        if (entry is null)
            return null;

        await using var stream = entry.Open();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The running total is checked before each chunk is buffered, so the buffer never
            // holds more than 67,108,864 bytes. A 64 MiB + 1 byte entry throws on the read that
            // crosses the limit.
            total += read;
            if (total > MaxTextEntryBytes)
                throw new InvalidDataException($"Archive text entry '{entryPath}' exceeds the maximum readable size of {MaxTextEntryBytes} bytes.");
            buffer.Write(chunk, 0, read);
        }

        buffer.Position = 0;
        // The StreamReader still detects byte-order marks by default, so a leading UTF-8 BOM is
        // skipped rather than returned as text.
        using var reader = new StreamReader(buffer, new UTF8Encoding(false)); // manifest/CSV are UTF-8
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<Stream?> OpenEntryAsync(string entryPath, CancellationToken cancellationToken = default)
    {
        var entry = FindEntry(entryPath);
        // A missing entry yields a null stream, and the caller must dispose any stream it gets.
        // That stream reads from the archive, so it is only usable until the archive is disposed.
        return Task.FromResult<Stream?>(entry?.Open());
    }

    /// <summary>Entry paths are URI-style, so <c>\</c> separators normalize to <c>/</c>.</summary>
    private ZipArchiveEntry? FindEntry(string entryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(entryPath);
        var normalized = entryPath.Replace('\\', '/');
        return _zip.GetEntry(normalized);
    }

    public ValueTask DisposeAsync()
    {
        // The zip was opened with leaveOpen false, so this also closes the file stream.
        _zip.Dispose();
        return ValueTask.CompletedTask;
    }
}
