namespace CalraRix.Nest.Application.Documents;

/// <summary>
/// Port for creating an export .nest archive. The facade supplies <c>targetFilePath</c> so the
/// host decides where the file lands (user-saved path, temp folder, test sandbox, etc.). The
/// returned archive is already open for writes; the caller is responsible for disposing it.
/// </summary>
public interface IExportArchiveFactory
{
    /// <summary>
    /// Each call creates a new archive at targetFilePath, and the caller disposes it once all
    /// entries are written.
    /// </summary>
    Task<IExportArchive> CreateAsync(string targetFilePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Read side of a .nest archive. The caller disposes it after the last entry read, so any stream
/// from OpenEntryAsync should be consumed before then.
/// </summary>
public interface IImportArchive : IAsyncDisposable
{
    /// <summary>
    /// Reads a whole entry as text, which suits small entries such as the manifest; large entries
    /// go through OpenEntryAsync.
    /// </summary>
    Task<string> ReadTextAsync(string entryPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller disposes the returned stream.
    /// </summary>
    Task<Stream> OpenEntryAsync(string entryPath, CancellationToken cancellationToken = default);
}

public interface IImportArchiveFactory
{
    /// <summary>
    /// Opens an existing archive file for reads. Implementations MAY throw a
    /// <see cref="FileNotFoundException"/> when <paramref name="archiveFilePath"/> does not
    /// exist; the caller is expected to have validated the path first.
    /// </summary>
    Task<IImportArchive> OpenAsync(string archiveFilePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Write side of a .nest archive. Entries land in a temporary file that CommitAsync moves to the
/// target path; disposing without a commit leaves no archive behind.
/// </summary>
public interface IExportArchive : IAsyncDisposable
{
    /// <summary>
    /// Copies <paramref name="content"/> into a new entry; the caller disposes the stream.
    /// </summary>
    Task AddFileAsync(string entryPath, Stream content, CancellationToken cancellationToken = default);
    Task AddTextAsync(string entryPath, string content, CancellationToken cancellationToken = default);
    Task CommitAsync(CancellationToken cancellationToken = default);
}
