/*
 * Builds and owns every service for one library folder, in an order the code depends on. The
 * library folders are created and nest.db migrated before any repository touches it. Then the
 * per-user licensing database is opened and the licence state refreshed, and only after that is
 * the access policy that guards writes built. Storage, repositories and the search index are
 * single instances shared by all use cases, and some use cases are shared too: import is used
 * inside archive import, and the health check inside repair. Dispose releases the three objects
 * kept in fields.
 */
using CalraRix.Licensing.Core;
using CalraRix.Licensing.Cryptography;
using CalraRix.Licensing.Infrastructure.Sqlite;
using CalraRix.Nest.Application.Collections;
using CalraRix.Nest.Application.Diagnostics;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Application.Library;
using CalraRix.Nest.Application.Licensing;
using CalraRix.Nest.Application.Search;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Collections;
using CalraRix.Nest.Infrastructure.Database;
using CalraRix.Nest.Infrastructure.Documents;
using CalraRix.Nest.Infrastructure.Library;
using CalraRix.Nest.Infrastructure.Search;
using Microsoft.Extensions.Logging.Abstractions;
using NestAppStateStore = CalraRix.Nest.Infrastructure.Database.AppStateStore;
using LicensingAppStateStore = CalraRix.Licensing.Infrastructure.Sqlite.AppStateStore;
using ImportLicenseUseCase = CalraRix.Nest.Application.Licensing.ImportLicenseUseCase;

namespace CalraRix.Nest.Infrastructure.Composition;

/// <summary>
/// Composition root for one Nest library: <c>&lt;libraryRoot&gt;/nest.db</c> with its files,
/// thumbnails and search index, every use case over them, and Nest's licensing. The licence and
/// trial live in a per-user app database rather than in the library, so a new library folder does
/// not start a new trial.
/// </summary>
public sealed class NestComposition : IDisposable
{
    // Kept only so Dispose can release them: the app database, the validator's key and the OCR
    // engine's native handle.
    private readonly LicensingAppStateStore _licensingAppState;
    private readonly EcdsaLicenseValidator _validator;
    private readonly TesseractOcrEngine _ocrEngine;

    /// <summary>
    /// Private, so OpenAsync is the only way to build an instance; its object initializer sets
    /// every init-only property below, so callers never read the null! defaults.
    /// </summary>
    private NestComposition(LicensingAppStateStore licensingAppState, EcdsaLicenseValidator validator, TesseractOcrEngine ocrEngine)
    {
        _licensingAppState = licensingAppState;
        _validator = validator;
        _ocrEngine = ocrEngine;
    }

    /// <summary>Per-user app database for licence and trial: LocalApplicationData/CalraRix/Nest/app.db.</summary>
    public static string DefaultAppDatabasePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "CalraRix", "Nest", "app.db");

    /// <summary>
    /// AppState is the app_state table inside this library's nest.db, reached through the shared
    /// connection factory; it is a different store from the per-user licensing database held in
    /// _licensingAppState.
    /// </summary>
    public INestLibrary Library { get; private init; } = null!;
    public Application.IAppStateStore AppState { get; private init; } = null!;

    /// <summary>The clock the trial is measured by, which the licence banner reads too.</summary>
    public CalraRix.Licensing.Core.IClock Clock { get; private init; } = null!;

    /// <summary>
    /// These are the same instances handed to the use cases, so reading or writing through them
    /// acts on the same nest.db tables and library folders the use cases use.
    /// </summary>
    public IDocumentRepository Documents { get; private init; } = null!;
    public IDocumentStorage Storage { get; private init; } = null!;
    public IThumbnailStore Thumbnails { get; private init; } = null!;
    public ISearchIndex SearchIndex { get; private init; } = null!;
    public ICollectionRepository Collections { get; private init; } = null!;

    /// <summary>
    /// Import, ImportFromArchive, UpdateMetadata, SetPinned, Delete, Restore and RunOcr receive the
    /// access policy; Reindex, Search, EnsureSearchIndex, CheckLibraryHealth, Repair and Relink are
    /// built without it.
    /// </summary>
    public ImportDocumentUseCase Import { get; private init; } = null!;
    public ImportFromArchiveUseCase ImportFromArchive { get; private init; } = null!;
    public UpdateDocumentMetadataUseCase UpdateMetadata { get; private init; } = null!;
    public SetDocumentPinnedUseCase SetPinned { get; private init; } = null!;
    public DeleteDocumentUseCase Delete { get; private init; } = null!;
    public RestoreDocumentUseCase Restore { get; private init; } = null!;
    public ReindexDocumentUseCase Reindex { get; private init; } = null!;
    public RunOcrUseCase RunOcr { get; private init; } = null!;
    public SearchDocumentsUseCase Search { get; private init; } = null!;
    public EnsureSearchIndexUseCase EnsureSearchIndex { get; private init; } = null!;
    public CheckLibraryHealthUseCase CheckLibraryHealth { get; private init; } = null!;
    public RepairLibraryUseCase Repair { get; private init; } = null!;
    public RelinkDocumentFileUseCase Relink { get; private init; } = null!;

    /// <summary>
    /// Every collection use case receives the access policy; create, rename and assign also take
    /// Nest's clock, while delete and remove do not.
    /// </summary>
    public CreateCollectionUseCase CreateCollection { get; private init; } = null!;
    public RenameCollectionUseCase RenameCollection { get; private init; } = null!;
    public DeleteCollectionUseCase DeleteCollection { get; private init; } = null!;
    public AssignDocumentToCollectionUseCase AssignToCollection { get; private init; } = null!;
    public RemoveDocumentFromCollectionUseCase RemoveFromCollection { get; private init; } = null!;

    /// <summary>
    /// ImportLicense is built over the same validator, licence store and state provider, so it
    /// works on the per-user app database rather than on nest.db.
    /// </summary>
    public ILicenseStateProvider LicenseState { get; private init; } = null!;
    public ImportLicenseUseCase ImportLicense { get; private init; } = null!;

    /// <summary>
    /// Opens <c>&lt;libraryRoot&gt;/nest.db</c> (creating the library folders), migrates it, builds
    /// everything and refreshes the licence state.
    /// </summary>
    /// <param name="appDatabasePath">Defaults to <see cref="DefaultAppDatabasePath"/>.</param>
    /// <param name="licensingClock">Clock the trial is measured by; defaults to <see cref="SystemClock"/>.</param>
    public static async Task<NestComposition> OpenAsync(
        string libraryRoot,
        string? appDatabasePath = null,
        CalraRix.Licensing.Core.IClock? licensingClock = null,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null, empty or whitespace root before any folder or database is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryRoot);

        var library = new NestLibrary(libraryRoot);
        // Folders are created first so the database path exists when the migrator opens it;
        // migration finishes before any repository below is built over the factory.
        await library.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        // One factory serves documents, search index, collections and app state, so they all open
        // connections to the same nest.db.
        var connectionFactory = new SqliteConnectionFactory(library.DatabasePath);
        await new SqliteMigrator(connectionFactory).MigrateAsync(cancellationToken).ConfigureAwait(false);

        // The app database lives outside the library; EnsureCreated runs before the licence and
        // trial stores are built over it.
        var licensingAppState = new LicensingAppStateStore(appDatabasePath ?? DefaultAppDatabasePath);
        licensingAppState.EnsureCreated();
        // The validator and the trial service share one policy instance, so licences and the trial
        // are judged by the same policy object.
        var policy = new NestLicensePolicy();
        var validator = new EcdsaLicenseValidator(policy);
        var licenseStore = new SqliteLicenseStore(licensingAppState, validator);
        var trialStore = new SqliteTrialStateStore(licensingAppState, NullLogger<SqliteTrialStateStore>.Instance);
        // A caller-supplied clock replaces SystemClock; the same value is exposed as Clock, so the
        // banner and the trial read one time source.
        licensingClock ??= new SystemClock();
        var trialService = new TrialService(policy, trialStore, licensingClock);
        var licenseState = new LicenseStateProvider(licenseStore, trialService);
        // Until the first refresh the state reads as an expired trial, which would refuse every write.
        await licenseState.RefreshAsync(cancellationToken).ConfigureAwait(false);
        // Built after the refresh above, so the first check any use case makes through it sees the
        // refreshed state.
        var accessPolicy = new AppAccessPolicy(licenseState);

        // Nest's use cases take their own IClock; the licensing clock above only measures the trial.
        var clock = new Time.SystemClock();
        var documents = new SqliteDocumentRepository(connectionFactory);
        var storage = new LocalDocumentStorage(library.RootPath);
        var thumbnails = new FileThumbnailStore(library.RootPath);
        var searchIndex = new SqliteSearchIndex(connectionFactory);
        var collections = new SqliteCollectionRepository(connectionFactory);
        // Text extraction goes through one composite over the TXT, DOCX and PDF extractors; its
        // version string joins their three engine versions with ';', so a change to any one of
        // them changes the combined value.
        var textExtractor = new CompositeTextExtractor(
            [new TxtTextExtractor(), new DocxTextExtractor(), new PdfTextExtractor()],
            TxtTextExtractor.EngineVersion + ";" + DocxTextExtractor.EngineVersion + ";" + PdfTextExtractor.EngineVersion);
        // One thumbnail use case, keyed by file kind, is shared by Import, Restore and Repair, so
        // all three produce thumbnails the same way.
        var ensureThumbnails = new EnsureThumbnailsUseCase(storage, thumbnails, new Dictionary<FileKind, IThumbnailGenerator>
        {
            // The first page at 144 dpi: a Letter page renders 1224 px wide, above the card width.
            [FileKind.Pdf] = new ImageThumbnailGenerator(pdf => DocnetPdfPageRenderer.RenderPage(pdf, 0, 144)),
            [FileKind.Jpeg] = new ImageThumbnailGenerator(),
            [FileKind.Png] = new ImageThumbnailGenerator(),
            [FileKind.Bmp] = new ImageThumbnailGenerator(),
            [FileKind.Gif] = new ImageThumbnailGenerator(),
            [FileKind.Tiff] = new TiffThumbnailGenerator(),
            [FileKind.Docx] = new DocxThumbnailGenerator(),
            [FileKind.Txt] = new TextFileThumbnailGenerator(),
        });
        // Kept in a variable because ImportFromArchive is built over this same instance along with
        // updateMetadata.
        var import = new ImportDocumentUseCase(documents, storage, textExtractor, searchIndex, clock, ensureThumbnails, accessPolicy);
        var updateMetadata = new UpdateDocumentMetadataUseCase(documents, searchIndex, accessPolicy);
        // ensureSearchIndex and checkHealth are reused by Repair below, so repair runs the same
        // health check and search-index step that the public properties expose.
        var ensureSearchIndex = new EnsureSearchIndexUseCase(documents, searchIndex);
        var checkHealth = new CheckLibraryHealthUseCase(documents, storage, thumbnails, searchIndex);

        // Created here rather than inline, so the instance handed to RunOcr is also the one kept
        // for Dispose.
        var ocrEngine = new TesseractOcrEngine();

        return new NestComposition(licensingAppState, validator, ocrEngine)
        {
            Library = library,
            AppState = new NestAppStateStore(connectionFactory),
            Clock = licensingClock,
            Documents = documents,
            Storage = storage,
            Thumbnails = thumbnails,
            SearchIndex = searchIndex,
            Collections = collections,
            Import = import,
            ImportFromArchive = new ImportFromArchiveUseCase(
                library, documents, storage, thumbnails, new ZipImportArchiveFactory(), import, updateMetadata, accessPolicy),
            UpdateMetadata = updateMetadata,
            SetPinned = new SetDocumentPinnedUseCase(documents, accessPolicy),
            Delete = new DeleteDocumentUseCase(library, documents, storage, thumbnails, searchIndex, accessPolicy),
            Restore = new RestoreDocumentUseCase(documents, storage, searchIndex, ensureThumbnails, accessPolicy),
            Reindex = new ReindexDocumentUseCase(documents, storage, textExtractor, searchIndex, clock),
            RunOcr = new RunOcrUseCase(
                documents, storage, new DocnetPdfPageRenderer(), new LibTiffPageRenderer(), ocrEngine, searchIndex, clock, accessPolicy),
            Search = new SearchDocumentsUseCase(searchIndex, documents),
            EnsureSearchIndex = ensureSearchIndex,
            CheckLibraryHealth = checkHealth,
            Repair = new RepairLibraryUseCase(checkHealth, documents, ensureThumbnails, ensureSearchIndex),
            Relink = new RelinkDocumentFileUseCase(documents, storage),
            CreateCollection = new CreateCollectionUseCase(collections, clock, accessPolicy),
            RenameCollection = new RenameCollectionUseCase(collections, clock, accessPolicy),
            DeleteCollection = new DeleteCollectionUseCase(collections, accessPolicy),
            AssignToCollection = new AssignDocumentToCollectionUseCase(collections, clock, accessPolicy),
            RemoveFromCollection = new RemoveDocumentFromCollectionUseCase(collections, accessPolicy),
            LicenseState = licenseState,
            ImportLicense = new ImportLicenseUseCase(validator, licenseStore, licenseState),
        };
    }

    /// <summary>
    /// Releases the validator, the licensing app database and the OCR engine, the only members held
    /// in fields; the services exposed as properties are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _validator.Dispose();
        _licensingAppState.Dispose();
        _ocrEngine.Dispose();
    }
}
