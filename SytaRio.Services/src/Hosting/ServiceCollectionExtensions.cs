/*
 * Builds the application's dependency-injection graph: one extension method turns two root folders
 * and a logging level into database paths, configures logging, installs the process-wide HTTP
 * proxy and registers each of its own services as a singleton. Most entries are either plain type
 * mappings that the container fills by constructor injection, or factory lambdas that pass file
 * paths and resolve dependencies by hand. Where one object must serve several interfaces, the
 * concrete type is registered once and each interface is a lambda that forwards to it, so every
 * consumer shares that instance. Factories run on first resolution, not during this call, so the
 * order of registrations between dependents does not matter. Apart from computing paths, only the
 * proxy assignment and the operating-system checks for the hardware collector and runtime detector
 * take effect while the method runs.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Repositories;
using SytaRio.Services.Diagnostics;
using SytaRio.Services.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SytaRio.AI.Abstractions;
using SytaRio.Services.VisualIntelligence;
using SytaRio.Services.Imaging.Memory;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace SytaRio.Services.Hosting;

/// <summary>
/// Static holder for the single composition entry point; because the method is an extension, hosts
/// call it on their own IServiceCollection and can chain further registrations off the returned
/// collection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// sharedDataPath holds the catalog, search, shared settings, duplicate index and
    /// portfolio-mirror databases. userDataPath holds the per-user settings database and is also
    /// handed to the license gate, token store, fingerprint provider, update service, archive
    /// browser, idle indexer and geo packages. Logging defaults to Error, and
    /// updateInstallerBaseUrl is passed on unchanged, null included.
    /// </summary>
    public static IServiceCollection AddSytaRioServices(
        this IServiceCollection services,
        string sharedDataPath,
        string userDataPath,
        AppLoggingVerbosity loggingVerbosity = AppLoggingVerbosity.Error,
        string? updateInstallerBaseUrl = null)
    {
        // Paths are only combined here, never checked or created. With sharedDataPath C:\Shared
        // the registry resolves to C:\Shared\catalog_registry.db.
        var catalogRegistryDbPath = Path.Combine(sharedDataPath, "catalog_registry.db");
        // Shared and per-user settings both use the file name config.db and are told apart only by
        // folder. If a host passes the same folder for both roots, these two paths are equal and
        // both groups of repositories open one file.
        var sharedSettingsDbPath = Path.Combine(sharedDataPath, "config.db");
        var userSettingsDbPath = Path.Combine(userDataPath, "config.db");
        var searchDbPath = Path.Combine(sharedDataPath, "search.db");
        // The mirror sits one level deeper than the other databases, for example
        // C:\Shared\StockPortfolioMirror\portfolio-mirror.db, so its folder has to be created
        // separately; the ILibraryService factory below does that.
        var portfolioMirrorDbPath = Path.Combine(sharedDataPath, "StockPortfolioMirror", "portfolio-mirror.db");

        services.AddLogging(builder =>
        {
            // Clearing the default providers first makes Serilog the only sink, so events are not
            // also written by the console or debug providers.
            builder.ClearProviders();
            // This filter applies in Microsoft.Extensions.Logging before Serilog sees an event.
            // With the default Error, Warning and Information messages from every service are
            // dropped even if the Serilog logger itself would accept them.
            builder.SetMinimumLevel(loggingVerbosity.ToMicrosoftLogLevel());
            // With no logger argument the provider writes to Serilog's static Log.Logger, so that
            // logger must be configured before services start logging. dispose: true closes and
            // flushes it when the provider is disposed along with the container.
            builder.AddSerilog(dispose: true);
        });

        services.AddSingleton<IApplicationStoragePathResolver, ApplicationStoragePathResolver>();
        // The registry is registered under its own type so that factories below can call Register
        // on it. It is then forwarded as a diagnostics source on the next line, and both routes
        // reach the same instance.
        services.AddSingleton<MemoryDiagnosticsRegistry>();
        services.AddSingleton<IMemoryDiagnosticsSource>(sp => sp.GetRequiredService<MemoryDiagnosticsRegistry>());
        // Repeated registrations of IMemoryDiagnosticsSource add to each other rather than replace
        // each other. GetServices returns all three in registration order, while a plain
        // GetRequiredService of the interface would return only the last one,
        // ExistingClipMemoryDiagnosticsSource.
        services.AddSingleton<IMemoryDiagnosticsSource, RasterMemoryDiagnosticsSource>();
        services.AddSingleton<IMemoryDiagnosticsSource, ExistingClipMemoryDiagnosticsSource>();
        // Enumerating the sources here means that the first resolution of the monitor also creates
        // the registry and both other sources.
        services.AddSingleton(sp => new ProcessMemoryMonitor(
            sp.GetServices<IMemoryDiagnosticsSource>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProcessMemoryMonitor>>()));

        // Configure HttpClient.DefaultProxy once at host startup so every HttpClient consumer
        // honours the custom-proxy profile the user configured. Consumers that build their own
        // SocketsHttpHandler/WebProxy still override this explicitly.
        var proxyConfigurator = new HttpProxyConfigurator(HttpClient.DefaultProxy);
        // This runs during registration, not on first resolve, so it affects every HttpClient
        // created from this point on, even before the container is built. The previous default
        // proxy is wrapped, which means a second call to this method would nest the configurator
        // inside a new one.
        HttpClient.DefaultProxy = proxyConfigurator;
        // Registering the ready-made instance keeps the object that consumers configure identical
        // to the one installed as DefaultProxy. The container does not dispose instances it was
        // handed already built.
        services.AddSingleton<IHttpProxyConfigurator>(proxyConfigurator);

        // Trial + license gate. Singleton — takes its clock off ITrialClock so production
        // wiring (SystemTrialClock) and tests (a fixed clock) share one path.
        services.AddSingleton<SytaRio.Services.Trial.ITrialClock, SytaRio.Services.Trial.SystemTrialClock>();
        // The gate is created from userDataPath, so license-file state is kept per user and not in
        // the shared folder.
        services.AddSingleton<SytaRio.Services.Trial.ILicenseGate>(_ => SytaRio.Services.Trial.LicenseFileGate.CreateDefault(userDataPath));
        // The trial store comes from TrialStoreFactory and not from the container, so no
        // registration can replace it. The version ordinal is read from the entry assembly,
        // meaning the executable hosting the container rather than this library.
        services.AddSingleton<SytaRio.Services.Trial.ITrialService>(sp => new SytaRio.Services.Trial.TrialService(
            SytaRio.Services.Trial.TrialStoreFactory.Create(),
            sp.GetRequiredService<SytaRio.Services.Trial.ILicenseGate>(),
            sp.GetRequiredService<SytaRio.Services.Trial.ITrialClock>(),
            SytaRio.Services.Trial.AppVersionOrdinal.ForEntryAssembly()));
        // TrialFeatureGate is registered only as its concrete type. Consumers that ask for
        // ITrialFeatureGate get the EntitlementGate below, which wraps this gate together with the
        // licensing service.
        services.AddSingleton(sp => new SytaRio.Services.Trial.TrialFeatureGate(
            sp.GetRequiredService<SytaRio.Services.Trial.ITrialService>(),
            sp.GetRequiredService<SytaRio.Services.Trial.ITrialClock>()));

        // Licensing + device fingerprint. The public-key set comes from LicensingConfigLoader;
        // each entry is base64-decoded once at startup so the per-call path is just a signature
        // verify. Invalid base64 entries are dropped, so the verifier sees the smaller correct
        // set and a malformed rotation entry doesn't strand the build.
        services.AddSingleton(_ => SytaRio.Services.Licensing.LicensingConfigLoader.Load());
        services.AddSingleton<SytaRio.Services.Licensing.ILicenseTokenVerifier>(sp =>
        {
            // Resolving the verifier is what first triggers LicensingConfigLoader.Load, because
            // the config is itself a lazy singleton.
            var config = sp.GetRequiredService<SytaRio.Services.Licensing.LicensingConfig>();
            // Ordinal comparison makes key ids case-sensitive, so "k1" and "K1" count as different
            // keys. If PublicKeys repeats a kid, the indexer assignment lets the later entry win
            // instead of throwing as Add would.
            var decoded = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var (kid, b64) in config.PublicKeys)
            {
                // Only FormatException is caught. If every entry is malformed, the verifier is
                // built with an empty dictionary rather than startup failing.
                try { decoded[kid] = Convert.FromBase64String(b64); }
                catch (FormatException) { /* skip malformed entry */ }
            }
            // Decoding happens once inside this factory, so the verifier holds a snapshot of the
            // keys taken when it is first resolved.
            return new SytaRio.Services.Licensing.LicSrvTokenVerifier(decoded);
        });
        // The token store, the fingerprint provider and the license gate above all take
        // userDataPath, so license tokens and device identity sit beside the user's license file.
        services.AddSingleton<SytaRio.Services.Licensing.ILicenseTokenStore>(_ => new SytaRio.Services.Licensing.FileLicenseTokenStore(userDataPath));
        services.AddSingleton<SytaRio.Services.Licensing.IDeviceFingerprintProvider>(_ => new SytaRio.Services.Licensing.DeviceFingerprintProvider(userDataPath));
        services.AddSingleton<ILicensingService, SytaRio.Services.Licensing.LicensingService>();
        // This is the only ITrialFeatureGate registration, and it combines licensing state with
        // the trial gate. AttributionQueueService receives it through this interface.
        services.AddSingleton<ITrialFeatureGate>(sp => new SytaRio.Services.Licensing.EntitlementGate(
            sp.GetRequiredService<ILicensingService>(),
            sp.GetRequiredService<SytaRio.Services.Trial.TrialFeatureGate>()));
        // The coordinator and the token verifier resolve the same LicensingConfig singleton, so
        // both work from one loaded configuration.
        services.AddSingleton(sp => new SytaRio.Services.Licensing.LicensingStartupCoordinator(
            sp.GetRequiredService<ILicensingService>(),
            sp.GetRequiredService<SytaRio.Services.Licensing.LicensingConfig>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SytaRio.Services.Licensing.LicensingStartupCoordinator>>()));

        // The service receives userDataPath and the installer base URL exactly as passed to this
        // method; a null URL is forwarded as null.
        services.AddSingleton<IApplicationUpdateService>(
            sp => new ApplicationUpdateService(userDataPath, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ApplicationUpdateService>>(), updateInstallerBaseUrl));
        // Unlike the hardware collector and runtime detector below, this OS check runs inside the
        // factory at first resolution. Only one of the two implementations is ever constructed.
        services.AddSingleton<IFileAssociationService>(_ => OperatingSystem.IsWindows()
            ? new WindowsFileAssociationService()
            : new UnsupportedFileAssociationService());
        // Resolve FFmpeg / FFprobe once, at startup, and expose the resolved file paths to the
        // video pipeline.
        services.AddSingleton<IMediaToolResolver, FfmpegToolResolver>();

        // Every long-running spawned child registers here so closing SytaRio tears the
        // whole process tree down instead of orphaning child processes.
        // Singleton — one supervisor process-wide.
        services.AddSingleton<IChildProcessSupervisor, SytaRio.Services.ChildProcessSupervisor>();
        // Directory creation happens on the first resolution of ILibraryService, not while this
        // method runs, and CreateDirectory does nothing for folders that already exist. All five
        // parent folders are ensured here, including the portfolio-mirror subfolder, which only
        // PortfolioMirrorRepository uses.
        services.AddSingleton<ILibraryService>(_ =>
        {
            // The null-forgiving operator relies on each path having a parent folder.
            // Path.GetDirectoryName returns null only for a root or null path, and combining a
            // fixed file name onto a folder does not produce one.
            Directory.CreateDirectory(Path.GetDirectoryName(catalogRegistryDbPath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(sharedSettingsDbPath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(userSettingsDbPath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(searchDbPath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(portfolioMirrorDbPath)!);
            // The portfolio-mirror store (StockPortfolioMirror) lives in its
            // own dedicated SQLite file.
            return new LibraryService(catalogRegistryDbPath, sharedSettingsDbPath, userSettingsDbPath, searchDbPath);
        });
        // ICatalogRowRefresher (through CatalogRowRefresher's lazy accessor) and
        // IStoredHashInvalidation both reach the single CatalogService instance. Nothing in
        // CatalogService's own dependency chain may require either alias. The container's cycle
        // check cannot see through factory delegates, so such a cycle would not be reported ahead
        // of time.
        services.AddSingleton<ICatalogRowRefresher>(
            sp => new CatalogRowRefresher(() => sp.GetRequiredService<ICatalogService>()));
        // OperationGate asks for IFileVersionService, which is registered a few lines later. That
        // order is harmless because the factory only runs at resolve time.
        services.AddSingleton<IOperationGate>(sp => new OperationGate(
            sp.GetRequiredService<IApplicationStoragePathResolver>(),
            sp.GetRequiredService<IFileVersionService>(),
            sp.GetRequiredService<ICatalogRowRefresher>()));
        services.AddSingleton<IOperationRecoveryService, OperationRecoveryService>();
        services.AddSingleton<IFileDeletionService, FileDeletionService>();
        services.AddSingleton<IFileHashService, FileHashService>();
        services.AddSingleton<IArchiveVerificationService, ArchiveVerificationService>();
        services.AddSingleton<IFileVersionService, FileVersionService>();
        services.AddSingleton<IMetadataBlockService, MetadataBlockService>();
        services.AddSingleton<ISidecarInspectionService, SidecarInspectionService>();
        services.AddSingleton<ISidecarConflictResolutionService, AutomaticSidecarConflictResolutionService>();
        services.AddSingleton<ISidecarConflictService, SidecarConflictService>();
        services.AddSingleton<IMetadataBaselineService, MetadataBaselineService>();
        services.AddSingleton<IArchiveVersionCleanupService, ArchiveVersionCleanupService>();
        services.AddSingleton<IStorageVolumeResolver, StorageVolumeResolver>();
        services.AddSingleton<ISafeWritePromptService, AutomaticSafeWritePromptService>();
        services.AddSingleton<ISafeWritePolicy, SafeWritePolicy>();
        // The lambda returns an ICatalogService where an IStoredHashInvalidation is expected,
        // without a cast, so ICatalogService must itself extend IStoredHashInvalidation. The alias
        // shares the catalog singleton.
        services.AddSingleton<IStoredHashInvalidation>(
            sp => sp.GetRequiredService<ICatalogService>());
        // Resolving CatalogService builds its whole chain first: ILibraryService with its
        // directory creation, ThumbnailService and so the LRU memory cache and video thumbnailer,
        // VisualFingerprintService, SearchIndexService, FileMetadataService and FileHashService.
        services.AddSingleton<ICatalogService>(sp => new CatalogService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<IFileMetadataService>(),
            sp.GetRequiredService<IVisualFingerprintService>(),
            sp.GetRequiredService<ISearchIndexService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CatalogService>>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(),
            sp.GetRequiredService<IFileHashService>()));
        // The new scheduler goes through Register, and Register's return value is what the
        // container stores as IJobScheduler. Resolving the scheduler therefore also creates
        // MemoryDiagnosticsRegistry. The same pattern is used for duplicate search, the model
        // loader, the thumbnail loader and the memory cache.
        services.AddSingleton<IJobScheduler>(sp => sp.GetRequiredService<MemoryDiagnosticsRegistry>().Register(new JobScheduler(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<JobScheduler>>())));
        services.AddSingleton<IVideoMetadataProbeService, FfprobeVideoMetadataProbeService>();
        services.AddSingleton<IVideoThumbnailService, FfmpegVideoThumbnailService>();
        // ThumbnailService is registered as its concrete type and forwarded to IThumbnailService
        // on the next line. ArchiveBrowserService asks for the class while the other consumers ask
        // for the interface, and both get one object.
        services.AddSingleton(sp => new ThumbnailService(
            sp.GetRequiredService<IMemoryCacheService>(),
            sp.GetRequiredService<IVideoThumbnailService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ThumbnailService>>()));
        services.AddSingleton<IThumbnailService>(sp => sp.GetRequiredService<ThumbnailService>());
        // The archive browser is registered only as its concrete type and receives userDataPath,
        // along with the same thumbnail, media resolver and stream singletons used elsewhere.
        services.AddSingleton(sp => new SytaRio.Services.Archives.ArchiveBrowserService(
            userDataPath,
            sp.GetRequiredService<ThumbnailService>(),
            sp.GetRequiredService<IMediaFileResolver>(),
            sp.GetRequiredService<IMediaStreamService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SytaRio.Services.Archives.ArchiveBrowserService>>()));
        // Visual fingerprints are computed through the shared thumbnail service, so they use the
        // same memory cache as the browsing views.
        services.AddSingleton<IVisualFingerprintService>(sp => new VisualFingerprintService(
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VisualFingerprintService>>()));
        services.AddSingleton<IDuplicateImageCatalogReader>(sp => new SytaRio.Data.DuplicateImageCatalogReader(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<IThumbnailService>()));
        // Duplicate reports live in their own duplicate-index.db in the shared folder, separate
        // from the catalog and search databases.
        services.AddSingleton<IDuplicateImageReportStore>(_ =>
            new SytaRio.Data.Repositories.DuplicateImageReportStore(Path.Combine(sharedDataPath, "duplicate-index.db")));
        // Duplicate search shares the catalog reader, hash service, fingerprint service and
        // thumbnail service with the rest of the graph, and goes through the diagnostics registry
        // like the scheduler.
        services.AddSingleton<IDuplicateImageService>(sp => sp.GetRequiredService<MemoryDiagnosticsRegistry>().Register(new DuplicateImageSearchService(
            sp.GetRequiredService<IDuplicateImageCatalogReader>(),
            sp.GetRequiredService<IFileHashService>(),
            sp.GetRequiredService<IVisualFingerprintService>(),
            sp.GetRequiredService<IDuplicateImageReportStore>(),
            sp.GetRequiredService<IThumbnailService>())));
        // Deletion receives searchDbPath as a raw path in addition to its services, so it,
        // SearchIndexService and SearchService all point at the same file.
        services.AddSingleton<IDuplicateImageDeletionService>(sp =>
            new DuplicateImageDeletionService(sp.GetRequiredService<IFileDeletionService>(), sp.GetRequiredService<IFileHashService>(), sp.GetRequiredService<IDuplicateImageCatalogReader>(), searchDbPath));
        // These six repositories all open the shared config.db. StockPlatformRepository opens the
        // per-user config.db and PortfolioMirrorRepository opens the mirror database, so
        // stock-platform data varies per user while release data is shared.
        services.AddSingleton(_ => new ReleaseDocumentRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new ReleasePersonRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new PropertySubjectRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new ReleaseGroupRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new ReleaseDocumentSubjectLinkRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new ReleaseValidationProfileRepository(sharedSettingsDbPath));
        services.AddSingleton(_ => new StockPlatformRepository(userSettingsDbPath));
        services.AddSingleton(_ => new PortfolioMirrorRepository(portfolioMirrorDbPath));
        // These four have no factory, so the container picks their constructors and resolves
        // whatever they declare; no path is passed to them here.
        services.AddSingleton<ImageReleaseRepository>();
        services.AddSingleton<ReleaseAssignmentRepository>();
        services.AddSingleton<ImageReleaseValidationRepository>();
        services.AddSingleton<ImageStockStateRepository>();
        // Release files are stored under sharedDataPath, alongside the shared databases.
        services.AddSingleton<IReleaseStorageService>(sp => new ReleaseStorageService(sharedDataPath, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ReleaseStorageService>>()));
        // The release library takes all six shared-config repositories plus release storage, so it
        // is the one service that sees every release table together.
        services.AddSingleton<IReleaseLibraryService>(sp => new ReleaseLibraryService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<ReleaseDocumentRepository>(),
            sp.GetRequiredService<ReleasePersonRepository>(),
            sp.GetRequiredService<PropertySubjectRepository>(),
            sp.GetRequiredService<ReleaseGroupRepository>(),
            sp.GetRequiredService<ReleaseDocumentSubjectLinkRepository>(),
            sp.GetRequiredService<ReleaseValidationProfileRepository>(),
            sp.GetRequiredService<IReleaseStorageService>()));
        // Stock library combines the per-user platform repository with the image stock state
        // repository and the catalog.
        services.AddSingleton<IStockLibraryService>(sp => new StockLibraryService(
            sp.GetRequiredService<StockPlatformRepository>(),
            sp.GetRequiredService<ImageStockStateRepository>(),
            sp.GetRequiredService<ICatalogService>()));
        // Forwarding to the concrete repository makes IPortfolioMirrorStore and
        // PortfolioMirrorRepository the same instance over portfolio-mirror.db.
        services.AddSingleton<IPortfolioMirrorStore>(sp => sp.GetRequiredService<PortfolioMirrorRepository>());
        services.AddSingleton<IReleaseImportService>(sp => new ReleaseImportService(
            sp.GetRequiredService<ReleaseDocumentRepository>(),
            sp.GetRequiredService<IReleaseStorageService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ReleaseImportService>>()));
        // Image releases depend on the catalog and the release library, so resolving this service
        // builds both graphs.
        services.AddSingleton<IImageReleaseService>(sp => new ImageReleaseService(
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IReleaseLibraryService>(),
            sp.GetRequiredService<ImageReleaseRepository>(),
            sp.GetRequiredService<ReleaseAssignmentRepository>(),
            sp.GetRequiredService<ImageReleaseValidationRepository>(),
            sp.GetRequiredService<ILocalizationService>()));
        services.AddSingleton<IImageStockService>(sp => new ImageStockService(
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IStockLibraryService>(),
            sp.GetRequiredService<ImageStockStateRepository>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ImageStockService>>(),
            sp.GetRequiredService<ILocalizationService>()));
        // Maintenance depends on IImageReleaseService, which in turn pulls in the catalog, so
        // resolving it builds the catalog graph as well.
        services.AddSingleton<IReleaseMaintenanceService>(sp => new ReleaseMaintenanceService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<ReleaseDocumentRepository>(),
            sp.GetRequiredService<IReleaseStorageService>(),
            sp.GetRequiredService<IImageReleaseService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ReleaseMaintenanceService>>()));

        // SearchIndexService is registered as its own type and then forwarded, so the catalog,
        // file transfer and idle indexer share one index instance.
        services.AddSingleton<SearchIndexService>(sp => new SearchIndexService(
            searchDbPath,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SearchIndexService>>()));
        services.AddSingleton<ISearchIndexService>(sp => sp.GetRequiredService<SearchIndexService>());
        // SearchService is a separate object that opens the same searchDbPath and also reads
        // ILibraryService; it is not the index singleton.
        services.AddSingleton<ISearchService>(sp => new SearchService(
            searchDbPath,
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SearchService>>()));
        // These local-AI building blocks are registered concretely because
        // LocalAiManagementService requests them by class.
        services.AddSingleton<ModelPackRegistry>();
        services.AddSingleton<ModelCompatibilityValidator>();
        services.AddSingleton<HardwareTierEvaluator>();
        services.AddSingleton<ModelRecommendationEngine>();
        services.AddSingleton<BenchmarkEngine>();
        services.AddSingleton<UserSelectionFlow>();
        services.AddSingleton<ILocalAiPlatformSupport, LocalAiPlatformSupport>();
        // Shared singleton so the Local AI tab can reattach to an in-flight download after
        // navigating away and back.
        services.AddSingleton<ILocalAiManagementService>(sp => new LocalAiManagementService(
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<IChildProcessSupervisor>(),
            sp.GetRequiredService<ISystemMachineContextService>(),
            sp.GetRequiredService<SytaRio.Services.VisualIntelligence.IModelRegistry>(),
            sp.GetRequiredService<ModelPackRegistry>(),
            sp.GetRequiredService<ModelCompatibilityValidator>(),
            sp.GetRequiredService<HardwareTierEvaluator>(),
            sp.GetRequiredService<ModelRecommendationEngine>(),
            sp.GetRequiredService<BenchmarkEngine>(),
            sp.GetRequiredService<UserSelectionFlow>(),
            sp.GetRequiredService<ILocalAiPlatformSupport>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LocalAiManagementService>>(),
            sharedDataPath));
        // The two local LLM back ends are concrete registrations. The router bound to
        // ILocalLlmService is built by constructor injection, so it can take them directly.
        services.AddSingleton<OllamaLocalLlmService>();
        services.AddSingleton<LlamaCppLocalLlmService>();
        services.AddSingleton<ILocalLlmService, LocalLlmServiceRouter>();
        services.AddSingleton<OpenAiCompatibleEndpointService>();
        services.AddSingleton<OpenAiService>();
        services.AddSingleton<OpenRouterModelService>();
        services.AddSingleton<OpenRouterAiService>();
        services.AddSingleton<IOpenRouterQuotaService, OpenRouterQuotaService>();
        services.AddSingleton<OpenRouterUsageService>();
        // Forwarding keeps IOpenRouterUsageService and OpenRouterUsageService as one instance.
        // AttributionQueueService receives the interface.
        services.AddSingleton<IOpenRouterUsageService>(sp => sp.GetRequiredService<OpenRouterUsageService>());
        services.AddSingleton<IAiModeResolver, AiModeResolver>();
        services.AddSingleton<IAiRoutingService, AiRoutingService>();
        // The attribution services below reach every AI provider through this router.
        services.AddSingleton<IAiProviderClient, AiProviderClientRouter>();

        // Platform-specific collector / detector. Resolved once at composition so the rest of
        // the pipeline only sees the cross-platform interface.
        if (OperatingSystem.IsWindows())
        {
            // This OS check runs once during registration, so only one IHardwareCollector is ever
            // registered. Non-Windows hosts get NullHardwareCollector.
            services.AddSingleton<IHardwareCollector, HardwareCollector>();
        }
        else
        {
            services.AddSingleton<IHardwareCollector, NullHardwareCollector>();
        }
        services.AddSingleton<IFingerprintBuilder, FingerprintBuilder>();
        services.AddSingleton<IFingerprintComparer, FingerprintComparer>();
        if (OperatingSystem.IsWindows())
        {
            // Decided at registration in the same way: Windows gets SystemRuntimeDetector, and
            // every other platform gets CrossPlatformSystemRuntimeDetector.
            services.AddSingleton<ISystemRuntimeDetector, SystemRuntimeDetector>();
        }
        else
        {
            services.AddSingleton<ISystemRuntimeDetector, CrossPlatformSystemRuntimeDetector>();
        }
        // Machine context is consumed by LocalAiManagementService and
        // DevelopmentUsagePolicyService, so both read the same detected environment.
        services.AddSingleton<ISystemMachineContextService, SystemMachineContextService>();
        services.AddSingleton<IAiProviderCapabilityProfileService, AiProviderCapabilityProfileService>();
        services.AddSingleton<IProgressReportingService, ProgressReportingService>();
        services.AddSingleton<IWorkflowStateService, WorkflowStateService>();
        services.AddSingleton<ILongOperationService, LongOperationService>();
        services.AddSingleton<ICancellationWorkflowService, CancellationWorkflowService>();

        // Model registry + OpenCV capability probe
        services.AddSingleton<SytaRio.Services.VisualIntelligence.IModelRegistry, SytaRio.Services.VisualIntelligence.ModelRegistry>();
        services.AddSingleton<IOpenCvCapabilityService, SytaRio.Services.VisualIntelligence.OpenCvCapabilityService>();

        // Astro subject workstation
        services.AddSingleton<SytaRio.Astro.Imaging.IAstroFileReader, SytaRio.Services.Astro.AstroFileReader>();
        // Astro repositories are concrete registrations that the astro services receive through
        // constructor injection.
        services.AddSingleton<SytaRio.Data.Repositories.AstroSessionRepository>();
        services.AddSingleton<IAstroSessionService, SytaRio.Services.Astro.AstroSessionService>();
        services.AddSingleton<SytaRio.Data.Repositories.AstroFrameAnalysisRepository>();
        services.AddSingleton<SytaRio.Services.Astro.IAstroFrameAnalysisService, SytaRio.Services.Astro.AstroFrameAnalysisService>();
        services.AddSingleton<SytaRio.Services.Astro.IAstroCatalogAnalysisService, SytaRio.Services.Astro.AstroCatalogAnalysisService>();
        services.AddSingleton<SytaRio.Services.Astro.IAstroSettingsStore, SytaRio.Services.Astro.AstroSettingsStore>();
        services.AddSingleton<SytaRio.Data.Repositories.AstroRegistrationRepository>();
        services.AddSingleton<SytaRio.Services.Astro.IAstroRegistrationService, SytaRio.Services.Astro.AstroRegistrationService>();
        services.AddSingleton<SytaRio.Data.Repositories.AstroIntegrationRepository>();
        // AstroPackageService is forwarded as both IAstroPackageService and
        // IAstroAvailabilityService, so package and availability queries read one object. Mapping
        // each interface to the class separately would create two instances.
        services.AddSingleton<SytaRio.Services.Astro.AstroPackageService>();
        services.AddSingleton<IAstroPackageService>(sp => sp.GetRequiredService<SytaRio.Services.Astro.AstroPackageService>());
        services.AddSingleton<IAstroAvailabilityService>(sp => sp.GetRequiredService<SytaRio.Services.Astro.AstroPackageService>());
        services.AddSingleton<IAstroAiAssessmentService, SytaRio.Services.Astro.OnnxAstroAiAssessmentService>();
        services.AddSingleton<SytaRio.Services.Astro.AstroWeightService>();
        services.AddSingleton<SytaRio.Services.Astro.IAstroIntegrationService, SytaRio.Services.Astro.AstroIntegrationService>();

        // Automatic Model Selection and Visual Intelligence
        services.AddSingleton<IModelLoaderService>(sp =>
        {
            var registry = sp.GetRequiredService<MemoryDiagnosticsRegistry>();
            // ActivatorUtilities.CreateInstance picks a constructor and fills its parameters from
            // the provider without ModelLoaderService being registered. That lets the instance
            // pass through Register before the container stores it.
            return registry.Register(ActivatorUtilities.CreateInstance<ModelLoaderService>(sp));
        });
        // The visual-analysis services are all container-built, and each receives whatever it
        // declares from the other singletons here.
        services.AddSingleton<IImagePreprocessingService, ImagePreprocessingService>();
        services.AddSingleton<IAnalysisImageService, AnalysisImageService>();
        services.AddSingleton<ISubjectDetectionService, SubjectDetectionService>();
        services.AddSingleton<IFaceDetectionService, FaceDetectionService>();
        services.AddSingleton<ISaliencyAnalysisService, SaliencyAnalysisService>();
        services.AddSingleton<ICompositionAnalysisService, CompositionAnalysisService>();
        services.AddSingleton<IFocusAnalysisService, FocusAnalysisService>();
        services.AddSingleton<ICropSuggestionService, CropSuggestionService>();
        services.AddSingleton<IEdgeArtifactTrimSettingsStore, EdgeArtifactTrimSettingsStore>();
        services.AddSingleton<IEdgeArtifactTrimService, EdgeArtifactTrimService>();
        services.AddSingleton<IVisualAnalysisService, VisualAnalysisService>();

        // AI Upscaling and Visual Optimization
        services.AddSingleton<IUpscaleDiagnosticsWriter, UpscaleDiagnosticsWriter>();
        services.AddSingleton<ILocalImageMapAnalyzer, LocalImageMapAnalyzer>();
        services.AddSingleton<IModelAuditionRunner, OnnxModelAuditionRunner>();
        services.AddSingleton<IAutomaticModelSelector, AutomaticModelSelector>();
        // Special regions are bound to a null implementation, and it is the only
        // ISpecialRegionProvider registered.
        services.AddSingleton<ISpecialRegionProvider, NullSpecialRegionProvider>();
        // Portrait Retouching and Skin Enhancement Restoration
        services.AddSingleton<IFaceRestorer, FaceRestorer>();
        services.AddSingleton<IFaceParser, FaceParser>();
        services.AddSingleton<ISubjectSaliencyProvider, SubjectSaliencyProvider>();
        services.AddSingleton<IImageContentAnalyzer, HybridImageContentAnalyzer>();
        services.AddSingleton<IUpscaleStrategySelector, ContentAwareUpscaleStrategySelector>();
        services.AddSingleton<IUpscaleSettingsStore, UpscaleSettingsStore>();
        // The upscale service is built by constructor injection, so it can draw on the selectors,
        // analyzers, restorers and settings store registered just above.
        services.AddSingleton<IUpscaleService, UpscaleService>();

        // Video Edit Suite — frame-based hyperlapse / timelapse / stabilization service.
        services.AddSingleton<SytaRio.Core.Interfaces.ITimelapseService, SytaRio.Services.Timelapse.TimelapseService>();
        // Image watermarking, with a singleton preset store.
        services.AddSingleton<SytaRio.Core.Interfaces.IWatermarkService, SytaRio.Services.Watermark.WatermarkService>();
        // One preset store for the whole process, so every watermark consumer sees the same
        // presets.
        services.AddSingleton<SytaRio.Core.Interfaces.IWatermarkPresetStore, SytaRio.Services.Watermark.WatermarkPresetStore>();
        // Font family / weight enumeration for the watermark font picker.
        services.AddSingleton<SytaRio.Core.Interfaces.IWatermarkFontCatalog, SytaRio.Services.Watermark.SkiaWatermarkFontCatalog>();

        // Focus catalog analysis is registered on its own, outside the package-service trio that
        // follows.
        services.AddSingleton<IFocusCatalogAnalysisService, SytaRio.Services.VisualIntelligence.FocusCatalogAnalysisService>();
        // AnalysisPackageService (visual-intelligence) and UpscalePackageService /
        // PortraitRetouchPackageService (enhancement) each serve as their own package service and
        // availability service.
        services.AddSingleton<ImageAnalysisPackageService>();
        // This and the next line forward to the single ImageAnalysisPackageService. The upscale
        // and portrait pairs below repeat the same pattern for their own services.
        services.AddSingleton<IImageAnalysisPackageService>(sp => sp.GetRequiredService<ImageAnalysisPackageService>());
        services.AddSingleton<IVisualAnalysisAvailabilityService>(sp => sp.GetRequiredService<ImageAnalysisPackageService>());
        services.AddSingleton<UpscalePackageService>();
        services.AddSingleton<IUpscalePackageService>(sp => sp.GetRequiredService<UpscalePackageService>());
        services.AddSingleton<IUpscaleAvailabilityService>(sp => sp.GetRequiredService<UpscalePackageService>());
        services.AddSingleton<PortraitRetouchPackageService>();
        services.AddSingleton<IPortraitRetouchPackageService>(sp => sp.GetRequiredService<PortraitRetouchPackageService>());
        services.AddSingleton<IPortraitRetouchAvailabilityService>(sp => sp.GetRequiredService<PortraitRetouchPackageService>());
        // The skin, frequency-separation and healing services are container-built helpers for the
        // portrait retouch analysis registered after them.
        services.AddSingleton<SytaRio.Services.VisualIntelligence.IFaceParsingSkinMaskService, SytaRio.Services.VisualIntelligence.FaceParsingSkinMaskService>();
        services.AddSingleton<SytaRio.Services.VisualIntelligence.ISkinAnomalyDetectionService, SytaRio.Services.VisualIntelligence.SkinAnomalyDetectionService>();
        services.AddSingleton<SytaRio.Services.VisualIntelligence.IFrequencySeparationService, SytaRio.Services.VisualIntelligence.FrequencySeparationService>();
        services.AddSingleton<SytaRio.Services.VisualIntelligence.ILocalizedHealingService, SytaRio.Services.VisualIntelligence.LocalizedHealingService>();
        services.AddSingleton<IPortraitRetouchAnalysisService, SytaRio.Services.VisualIntelligence.PortraitRetouchAnalysisService>();
        services.AddSingleton<IPortraitCatalogAnalysisService, SytaRio.Services.VisualIntelligence.PortraitCatalogAnalysisService>();

        // Context providers + prompt builder + local CLIP service + AI attribution service +
        // development-mode usage policy.
        services.AddSingleton(sp => new DevelopmentUsagePolicyService(
            sharedDataPath,
            userDataPath,
            sp.GetRequiredService<ISystemMachineContextService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DevelopmentUsagePolicyService>>()));
        // The context providers are plain mappings; the weighting and merge services combine their
        // output.
        services.AddSingleton<IGlobalContextService, GlobalContextService>();
        services.AddSingleton<IAutoContextService, AutoContextService>();
        services.AddSingleton<IFolderContextService, FolderContextService>();
        services.AddSingleton<IFileNameContextService, FileNameContextService>();
        services.AddSingleton<IExifContextService, ExifContextService>();
        services.AddSingleton<IGeoContextService, GeoContextService>();
        services.AddSingleton<IContextWeightingService, ContextWeightingService>();
        services.AddSingleton<IContextMergeService, ContextMergeService>();
        services.AddSingleton<IGeoPlaceResolverService, GeoPlaceResolverService>();
        services.AddSingleton<IStyleService, StyleService>();
        // The prompt builder is container-built, so it takes whichever context and style services
        // its constructor declares.
        services.AddSingleton<IPromptBuilderService, PromptBuilderService>();
        services.AddSingleton<IClipService, ClipService>();
        // AiJsonExtractor is registered only as its concrete type, so only consumers that request
        // the class receive it.
        services.AddSingleton<AiJsonExtractor>();
        services.AddSingleton<IAiKeywordGenerator, AiKeywordGenerator>();
        // The deterministic AI-quality stack: the keyword pipeline is composed into
        // IKeywordProcessingService, alongside the quality / explainability / stock-profile /
        // metadata-validation services.
        services.AddSingleton<KeywordSanitizer>();
        // These three helpers are concrete registrations because both resilient attribution
        // services request them by class, and a single instance of each is shared between the two.
        services.AddSingleton<AttributionRecoveryEngine>();
        services.AddSingleton<AiAttributionResponseNormalizer>();
        services.AddSingleton<SeoFormatterEngine>();
        services.AddSingleton<IKeywordNormalizationService, KeywordNormalizationService>();
        services.AddSingleton<IKeywordDedupService, KeywordDedupService>();
        services.AddSingleton<IKeywordScoringService, KeywordScoringService>();
        services.AddSingleton<IKeywordFilteringService, KeywordFilteringService>();
        services.AddSingleton<IKeywordSelectionService, KeywordSelectionService>();
        services.AddSingleton<IKeywordFallbackExpansionService, KeywordFallbackExpansionService>();
        // The keyword pipeline and processing services are container-built, so the normalization,
        // dedup, scoring, filtering, selection and fallback services above are wired in through
        // their constructors.
        services.AddSingleton<IKeywordPipelineService, KeywordPipelineService>();
        services.AddSingleton<IKeywordProcessingService, KeywordProcessingService>();
        services.AddSingleton<IConfidenceScoringService, ConfidenceScoringService>();
        services.AddSingleton<IKeywordQualityAnalyzer, KeywordQualityAnalyzer>();
        services.AddSingleton<IMetadataQualityAnalyzer, MetadataQualityAnalyzer>();
        services.AddSingleton<IWeakResultDetectionService, WeakResultDetectionService>();
        services.AddSingleton<IExplainabilityService, ExplainabilityService>();
        services.AddSingleton<IAiQualityPipelineService, AiQualityPipelineService>();
        services.AddSingleton<IStockProfileService, StockProfileService>();
        services.AddSingleton<IStockRuleCatalog, StockRuleCatalog>();
        services.AddSingleton<IMetadataValidationService, MetadataValidationService>();
        services.AddSingleton<IBannedWordService, BannedWordService>();
        services.AddSingleton<IExifWriterService, ExifWriterService>();
        services.AddSingleton<ICsvExportService, CsvExportService>();
        // Metadata transfer (XMP / IPTC-IIM / CSV).
        services.AddSingleton<IMetadataExportService, MetadataExportService>();
        services.AddSingleton<FfmpegVideoAttributionFrameService>();
        // Image attribution is built by hand from the provider client, global context, keyword
        // processing, navigation state and the three helpers. The media service below receives
        // this same instance as IImageAttributionService.
        services.AddSingleton<IImageAttributionService>(sp => new ResilientImageAttributionService(
            sp.GetRequiredService<IAiProviderClient>(),
            sp.GetRequiredService<IGlobalContextService>(),
            sp.GetRequiredService<IKeywordProcessingService>(),
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<SeoFormatterEngine>(),
            sp.GetRequiredService<AiAttributionResponseNormalizer>(),
            sp.GetRequiredService<AttributionRecoveryEngine>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResilientImageAttributionService>>()));
        // Media attribution adds the video probe and the FFmpeg frame service on top of image
        // attribution, and uses the same helpers and provider client.
        services.AddSingleton<IMediaAttributionService>(sp => new ResilientMediaAttributionService(
            sp.GetRequiredService<IImageAttributionService>(),
            sp.GetRequiredService<IAiProviderClient>(),
            sp.GetRequiredService<IGlobalContextService>(),
            sp.GetRequiredService<IKeywordProcessingService>(),
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<IVideoMetadataProbeService>(),
            sp.GetRequiredService<FfmpegVideoAttributionFrameService>(),
            sp.GetRequiredService<SeoFormatterEngine>(),
            sp.GetRequiredService<AiAttributionResponseNormalizer>(),
            sp.GetRequiredService<AttributionRecoveryEngine>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResilientMediaAttributionService>>()));

        // Shared-SQLite-backed AI job queue + attribution apply pipeline.
        // Stored at <sharedDataPath>/config.db.
        services.AddSingleton(_ => new AttributionQueueStore(sharedSettingsDbPath));
        // The queue store writes into the shared config.db, the same file the release repositories
        // use. IAiJobStorageService forwards to that single instance.
        services.AddSingleton<IAiJobStorageService>(sp => sp.GetRequiredService<AttributionQueueStore>());
        // OriginalsChangeNoticeState and AttributionApplyService are registered concretely;
        // AttributionQueueService asks for the apply service by class.
        services.AddSingleton<OriginalsChangeNoticeState>();
        services.AddSingleton<AttributionApplyService>();
        services.AddSingleton<IAiJobExecutor, AiJobExecutor>();
        services.AddSingleton<IAiModerationService, AiModerationService>();
        // The queue gets ITrialFeatureGate, which is the EntitlementGate defined above, together
        // with catalog, geo, navigation and usage services.
        services.AddSingleton(sp => new AttributionQueueService(
            sp.GetRequiredService<AttributionQueueStore>(),
            sp.GetRequiredService<IAiJobExecutor>(),
            sp.GetRequiredService<AttributionApplyService>(),
            sp.GetRequiredService<IMediaAttributionService>(),
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IGeoPlaceResolverService>(),
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<IOpenRouterUsageService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AttributionQueueService>>(),
            sp.GetRequiredService<ITrialFeatureGate>()));
        // Both queue interfaces forward to one AttributionQueueService, so attribution consumers
        // and generic AI-job consumers share the same queue state.
        services.AddSingleton<IAttributionQueueService>(sp => sp.GetRequiredService<AttributionQueueService>());
        services.AddSingleton<IAiJobQueueService>(sp => sp.GetRequiredService<AttributionQueueService>());

        // Library filter state engine: multi-select chip filters and saved filter presets.
        services.AddSingleton<ICatalogLocalFilterService, CatalogLocalFilterService>();

        // Structured query parser for the SQLite search index.
        services.AddSingleton<ISearchQueryParser, SearchQueryParser>();
        // The rebuild job is a concrete registration requested by class by the idle indexer.
        services.AddSingleton<SearchIndexRebuildJob>();

        // Discovery reads only the library service and its logger.
        services.AddSingleton<SytaRio.Core.Interfaces.IDiscoveryService>(sp => new SytaRio.Services.DiscoveryService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SytaRio.Services.DiscoveryService>>()));
        services.AddSingleton<IFileTransferConflictResolutionService, AutomaticFileTransferConflictResolutionService>();
        services.AddSingleton<IFileTransferHistoryDecisionService, AutomaticFileTransferHistoryDecisionService>();
        // File transfer is where the catalog, search index, attribution queue, operation gate,
        // safe-write policy and version service meet. Resolving it builds most of the catalog
        // graph, including OperationGate's lazy catalog accessor.
        services.AddSingleton<IFileTransferService>(sp => new FileTransferService(
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IFileMetadataService>(),
            sp.GetRequiredService<IFileTransferConflictResolutionService>(),
            sp.GetRequiredService<IAttributionQueueService>(),
            sp.GetRequiredService<ISearchIndexService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FileTransferService>>(),
            sp.GetRequiredService<IOperationGate>(),
            sp.GetRequiredService<ISafeWritePolicy>(),
            sp.GetRequiredService<IFileVersionService>(),
            sp.GetRequiredService<IFileTransferHistoryDecisionService>()));
        // Registered after its first consumers; order does not matter because every consumer
        // resolves it lazily through a factory or the constructor.
        services.AddSingleton<IFileMetadataService, FileMetadataService>();
        services.AddSingleton<IFolderTransferService>(sp => new FolderTransferService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<ISafeWritePolicy>()));
        services.AddSingleton<IViewportService, ViewportService>();
        // The thumbnail loader runs on the shared scheduler and thumbnail service, and is
        // registered with the diagnostics registry like them.
        services.AddSingleton<IThumbnailLoader>(sp => sp.GetRequiredService<MemoryDiagnosticsRegistry>().Register(new ThumbnailLoader(
            sp.GetRequiredService<IJobScheduler>(),
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ThumbnailLoader>>())));
        // This LRU cache is the IMemoryCacheService behind ThumbnailService, and it goes through
        // Register like the scheduler and the loaders.
        services.AddSingleton<IMemoryCacheService>(sp => sp.GetRequiredService<MemoryDiagnosticsRegistry>().Register(new LruMemoryCacheService()));
        // Navigation state reads the library service and is shared with the folder tree, local AI,
        // attribution and the queue.
        services.AddSingleton<INavigationStateService>(sp => new NavigationStateService(sp.GetRequiredService<ILibraryService>()));
        // The folder tree asks for IMediaVolumeEnumerator, which is registered on a later line;
        // that is fine at resolve time.
        services.AddSingleton<IFolderTreeService>(sp => new FolderTreeService(
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<IMediaVolumeEnumerator>()));
        services.AddSingleton<IMediaVolumeEnumerator, MediaVolumeEnumerator>();
        services.AddSingleton<IRemovableMediaMonitor, RemovableMediaMonitor>();
        services.AddSingleton<IMediaEjectService, MediaEjectService>();
        services.AddSingleton<IOpenFolderLockService, OpenFolderLockService>();
        services.AddSingleton<IIntegrityFingerprintService, IntegrityFingerprintService>();
        // The idle indexer receives userDataPath and nearly every catalog-side service. Resolving
        // it creates the catalog, search, discovery, hash, baseline and archive-cleanup singletons
        // at once.
        services.AddSingleton<IIdleIndexerService>(sp => new SytaRio.Services.IdleIndexerService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<IFileMetadataService>(),
            sp.GetRequiredService<IVisualFingerprintService>(),
            sp.GetRequiredService<SearchIndexRebuildJob>(),
            sp.GetRequiredService<ISearchIndexService>(),
            sp.GetRequiredService<SytaRio.Core.Interfaces.IDiscoveryService>(),
            sp.GetRequiredService<IProgressReportingService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SytaRio.Services.IdleIndexerService>>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(),
            userDataPath,
            sp.GetRequiredService<IFileHashService>(),
            sp.GetRequiredService<IMetadataBaselineService>(),
            sp.GetRequiredService<IArchiveVersionCleanupService>()));
        // Media resolution and streaming are shared with the archive browser, which requests both
        // interfaces.
        services.AddSingleton<IMediaFileResolver, SafeMediaFileResolver>();
        services.AddSingleton<IMediaStreamService, LocalMediaStreamService>();
        services.AddSingleton<IVideoSeekMapService, FfprobeVideoSeekMapService>();
        services.AddSingleton<IVideoPlaybackService, VideoPlaybackService>();
        // Geo packages are kept under userDataPath, so each user has their own set.
        services.AddSingleton<SytaRio.Core.Interfaces.IGeoPackageService>(sp => new SytaRio.Services.GeoPackageService(userDataPath, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SytaRio.Services.GeoPackageService>>()));
        // Returns the same collection so callers can chain further registrations. Apart from the
        // proxy configurator, no service object exists yet.
        return services;
    }
}
