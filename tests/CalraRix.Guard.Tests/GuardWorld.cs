using CalraRix.Guard.Application.Jobs;
using CalraRix.Guard.Application.Licensing;
using CalraRix.Guard.Application.Restore;
using CalraRix.Guard.Application.Retention;
using CalraRix.Guard.Application.Snapshots;
using CalraRix.Protection.Core.FileSystem;
using CalraRix.Protection.Core.Verification;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Guard.Tests;

/// <summary>
/// Jobs, snapshots, restore and retention share one archive lock and one access policy per Services
/// call.
/// </summary>
internal sealed record GuardServices(
    JobService Jobs, SnapshotService Snapshots, RestoreService Restore, RetentionService Retention, SnapshotVerifier Verifier);

/// <summary>Temp source, archive and restore folders, an app database, and the services joined as the example joins them.</summary>
internal sealed class GuardWorld : IDisposable
{
    /// <summary>
    /// Catalogs and licensing hosts opened here; Dispose closes them before deleting the folders.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    public GuardWorld()
    {
        // A GUID-named root keeps parallel tests from sharing folders.
        Root = Path.Combine(Path.GetTempPath(), "guard-tests-" + Guid.NewGuid().ToString("N"));
        // Only the source is created up front; the archive, restore and app folders are left to
        // the code under test.
        Directory.CreateDirectory(Source);
        Archive = new LocalArchiveStore(ArchiveRoot);
        Content = new LocalContentReader(ArchiveRoot);
    }

    public string Root { get; }
    public string Source => Path.Combine(Root, "source");
    public string ArchiveRoot => Path.Combine(Root, "archive");
    public string RestoreRoot => Path.Combine(Root, "restore");
    public string AppDatabase => Path.Combine(Root, "app", "app.db");
    /// <summary>
    /// Builds a new LocalArchivePaths on each access, always for ArchiveRoot.
    /// </summary>
    public LocalArchivePaths Paths => new(ArchiveRoot);
    public LocalArchiveStore Archive { get; }
    public LocalContentReader Content { get; }

    public void Write(string relativePath, string text)
    {
        var path = Path.Combine(Source, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public CreateJobRequest Request() => new() { Name = "Docs", SourceRootPath = Source, ArchiveRootPath = ArchiveRoot };

    public LocalArchiveCatalog OpenCatalog()
    {
        var catalog = new LocalArchiveCatalog(ArchiveRoot);
        _owned.Add(catalog);
        return catalog;
    }

    /// <summary>Without a policy the services run behind a fresh trial on the test's app database.</summary>
    public GuardServices Services(IGuardAccessPolicy? accessPolicy = null, LocalArchiveCatalog? catalog = null,
        IScanFileSystem? scanFileSystem = null, ISourceReader? sourceReader = null, TimeProvider? clock = null)
    {
        if (accessPolicy is null)
        {
            // Blocking on the async factory keeps Services synchronous for the tests.
            var host = GuardLicensingHost.CreateAsync(AppDatabase).GetAwaiter().GetResult();
            _owned.Add(host);
            accessPolicy = host.AccessPolicy;
        }

        // One lock instance goes to all four services, so they coordinate through the same object.
        var archiveLock = new LocalArchiveLock(ArchiveRoot);
        // A catalog passed in by the caller is not added to _owned; the caller disposes it.
        var jobs = new JobService(catalog ?? OpenCatalog(), Archive, accessPolicy: accessPolicy, archiveLock: archiveLock);
        return new GuardServices(
            jobs,
            new SnapshotService(jobs, Archive, scanFileSystem ?? new LocalScanFileSystem(), new LocalSnapshotStore(ArchiveRoot, archiveLock: archiveLock),
                sourceReader ?? new LocalSourceReader(), accessPolicy, timeProvider: clock, archiveLock: archiveLock),
            new RestoreService(Archive, Content, new LocalRestoreTarget(), new LocalRestoreLogWriter(ArchiveRoot), archiveLock: archiveLock),
            new RetentionService(Archive, new LocalRetentionStore(ArchiveRoot), archiveLock, new LocalRetentionLogWriter(ArchiveRoot),
                timeProvider: clock, accessPolicy: accessPolicy),
            new SnapshotVerifier(Archive, Content, new LocalVerificationStore(ArchiveRoot)));
    }

    public void Dispose()
    {
        foreach (var owned in _owned)
            owned.Dispose();
        // Pooled SQLite connections can keep app.db open; clearing the pools lets the folder
        // delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Only IOException is swallowed; an access error still fails the test at dispose.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
