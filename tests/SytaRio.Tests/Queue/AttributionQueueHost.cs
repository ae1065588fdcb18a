using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SytaRio.AI.Abstractions;
using SytaRio.AI.OnnxGpu;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Services.Trial;
using SytaRio.Tests.Data;

namespace SytaRio.Tests.Queue;

/// <summary>
/// The part of AddSytaRioServices (007 Hosting/ServiceCollectionExtensions.cs, not in the build yet)
/// that the attribution queue stands on, registered line for line as the program does, over the
/// databases of a temp folder. Stand-ins: the photo-metadata reader (FileMetadataService is not in
/// the build yet) and the trial clock/slots (a fresh trial kept in the temp folder).
/// </summary>
internal static class AttributionQueueHost
{
    public static ServiceProvider Build(TempFolder temp)
    {
        var sharedDataPath = temp.Combine("shared");
        var userDataPath = temp.Combine("user");
        Directory.CreateDirectory(sharedDataPath);
        Directory.CreateDirectory(userDataPath);
        var sharedSettingsDbPath = Path.Combine(sharedDataPath, "config.db");
        var searchDbPath = Path.Combine(sharedDataPath, "search.db");

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(new ApplicationStoragePaths(sharedDataPath, userDataPath));

        // Trial gate: the real TrialFeatureGate over a fresh trial whose slots live in the temp folder.
        services.AddSingleton<ITrialClock, SystemTrialClock>();
        services.AddSingleton<ITrialFeatureGate>(sp => new TrialFeatureGate(
            new TrialService(
                new ReconcilingTrialStore([new FileTrialSlot(Path.Combine(userDataPath, "t1.bin")), new FileTrialSlot(Path.Combine(userDataPath, "t2.bin"))]),
                LicenseFileGate.CreateDefault(userDataPath),
                sp.GetRequiredService<ITrialClock>(),
                versionOrdinal: 1),
            sp.GetRequiredService<ITrialClock>()));

        services.AddSingleton<IMediaToolResolver, FfmpegToolResolver>();
        services.AddSingleton<IChildProcessSupervisor, ChildProcessSupervisor>();
        services.AddSingleton<ILibraryService>(_ => new LibraryService(
            Path.Combine(sharedDataPath, "catalog_registry.db"), sharedSettingsDbPath, Path.Combine(userDataPath, "config.db"), searchDbPath));
        services.AddSingleton<IFileMetadataService>(_ => CatalogServiceScanTests.Stand<IFileMetadataService>.Create(MetadataStand));
        services.AddSingleton<IFileHashService, FileHashService>();
        services.AddSingleton<ICatalogService>(sp => new CatalogService(
            sp.GetRequiredService<ILibraryService>(),
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<IFileMetadataService>(),
            sp.GetRequiredService<IVisualFingerprintService>(),
            sp.GetRequiredService<ISearchIndexService>(),
            sp.GetRequiredService<ILogger<CatalogService>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<IFileHashService>()));
        services.AddSingleton<IVideoThumbnailService, FfmpegVideoThumbnailService>();
        services.AddSingleton<IMemoryCacheService>(_ => new LruMemoryCacheService());
        services.AddSingleton<IThumbnailService>(sp => new ThumbnailService(
            sp.GetRequiredService<IMemoryCacheService>(),
            sp.GetRequiredService<IVideoThumbnailService>(),
            sp.GetRequiredService<ILogger<ThumbnailService>>()));
        services.AddSingleton<IVisualFingerprintService>(sp => new VisualFingerprintService(
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<ILogger<VisualFingerprintService>>()));
        services.AddSingleton<ISearchIndexService>(sp => new SearchIndexService(searchDbPath, sp.GetRequiredService<ILogger<SearchIndexService>>()));
        services.AddSingleton<IVideoMetadataProbeService, FfprobeVideoMetadataProbeService>();
        services.AddSingleton<INavigationStateService>(sp => new NavigationStateService(sp.GetRequiredService<ILibraryService>()));
        services.AddSingleton<IGeoPackageService>(sp => new GeoPackageService(userDataPath, sp.GetRequiredService<ILogger<GeoPackageService>>()));

        // Providers (ServiceCollectionExtensions.cs: the AI provider block).
        services.AddSingleton<ModelPackRegistry>();
        services.AddSingleton<ModelCompatibilityValidator>();
        services.AddSingleton<HardwareTierEvaluator>();
        services.AddSingleton<ModelRecommendationEngine>();
        services.AddSingleton<BenchmarkEngine>();
        services.AddSingleton<UserSelectionFlow>();
        services.AddSingleton<ILocalAiPlatformSupport, LocalAiPlatformSupport>();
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
            sp.GetRequiredService<ILogger<LocalAiManagementService>>(),
            sharedDataPath));
        services.AddSingleton<OllamaLocalLlmService>();
        services.AddSingleton<LlamaCppLocalLlmService>();
        services.AddSingleton<ILocalLlmService, LocalLlmServiceRouter>();
        services.AddSingleton<OpenAiCompatibleEndpointService>();
        services.AddSingleton<OpenAiService>();
        services.AddSingleton<OpenRouterModelService>();
        services.AddSingleton<OpenRouterAiService>();
        services.AddSingleton<IOpenRouterQuotaService, OpenRouterQuotaService>();
        services.AddSingleton<OpenRouterUsageService>();
        services.AddSingleton<IOpenRouterUsageService>(sp => sp.GetRequiredService<OpenRouterUsageService>());
        services.AddSingleton<IAiModeResolver, AiModeResolver>();
        services.AddSingleton<IAiRoutingService, AiRoutingService>();
        services.AddSingleton<IAiProviderClient, AiProviderClientRouter>();
        services.AddSingleton<IHardwareCollector, NullHardwareCollector>();
        services.AddSingleton<IFingerprintBuilder, FingerprintBuilder>();
        services.AddSingleton<IFingerprintComparer, FingerprintComparer>();
        services.AddSingleton<ISystemRuntimeDetector, CrossPlatformSystemRuntimeDetector>();
        services.AddSingleton<ISystemMachineContextService, SystemMachineContextService>();
        services.AddSingleton<SytaRio.Services.VisualIntelligence.IModelRegistry, SytaRio.Services.VisualIntelligence.ModelRegistry>();
        services.AddSingleton<GpuOnnxSessionFactory>();
        services.AddSingleton<IOnnxSessionFactory>(sp => sp.GetRequiredService<GpuOnnxSessionFactory>());

        // Context, prompt, keyword and quality services, and the queue itself.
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
        services.AddSingleton<IPromptBuilderService, PromptBuilderService>();
        services.AddSingleton<IClipService, ClipService>();
        services.AddSingleton<AiJsonExtractor>();
        services.AddSingleton<IAiKeywordGenerator, AiKeywordGenerator>();
        services.AddSingleton<KeywordSanitizer>();
        services.AddSingleton<AttributionRecoveryEngine>();
        services.AddSingleton<AiAttributionResponseNormalizer>();
        services.AddSingleton<SeoFormatterEngine>();
        services.AddSingleton<IKeywordNormalizationService, KeywordNormalizationService>();
        services.AddSingleton<IKeywordDedupService, KeywordDedupService>();
        services.AddSingleton<IKeywordScoringService, KeywordScoringService>();
        services.AddSingleton<IKeywordFilteringService, KeywordFilteringService>();
        services.AddSingleton<IKeywordSelectionService, KeywordSelectionService>();
        services.AddSingleton<IKeywordFallbackExpansionService, KeywordFallbackExpansionService>();
        services.AddSingleton<IKeywordPipelineService, KeywordPipelineService>();
        services.AddSingleton<IKeywordProcessingService, KeywordProcessingService>();
        services.AddSingleton<IConfidenceScoringService, ConfidenceScoringService>();
        services.AddSingleton<IKeywordQualityAnalyzer, KeywordQualityAnalyzer>();
        services.AddSingleton<IMetadataQualityAnalyzer, MetadataQualityAnalyzer>();
        services.AddSingleton<IWeakResultDetectionService, WeakResultDetectionService>();
        services.AddSingleton<IExplainabilityService, ExplainabilityService>();
        services.AddSingleton<IAiQualityPipelineService, AiQualityPipelineService>();
        services.AddSingleton<FfmpegVideoAttributionFrameService>();
        services.AddSingleton<IImageAttributionService>(sp => new ResilientImageAttributionService(
            sp.GetRequiredService<IAiProviderClient>(),
            sp.GetRequiredService<IGlobalContextService>(),
            sp.GetRequiredService<IKeywordProcessingService>(),
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<SeoFormatterEngine>(),
            sp.GetRequiredService<AiAttributionResponseNormalizer>(),
            sp.GetRequiredService<AttributionRecoveryEngine>(),
            sp.GetRequiredService<ILogger<ResilientImageAttributionService>>()));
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
            sp.GetRequiredService<ILogger<ResilientMediaAttributionService>>()));
        services.AddSingleton(_ => new AttributionQueueStore(sharedSettingsDbPath));
        services.AddSingleton<IAiJobStorageService>(sp => sp.GetRequiredService<AttributionQueueStore>());
        services.AddSingleton<OriginalsChangeNoticeState>();
        services.AddSingleton<AttributionApplyService>();
        services.AddSingleton<IAiJobExecutor, AiJobExecutor>();
        services.AddSingleton(sp => new AttributionQueueService(
            sp.GetRequiredService<AttributionQueueStore>(),
            sp.GetRequiredService<IAiJobExecutor>(),
            sp.GetRequiredService<AttributionApplyService>(),
            sp.GetRequiredService<IMediaAttributionService>(),
            sp.GetRequiredService<ICatalogService>(),
            sp.GetRequiredService<IGeoPlaceResolverService>(),
            sp.GetRequiredService<INavigationStateService>(),
            sp.GetRequiredService<IOpenRouterUsageService>(),
            sp.GetRequiredService<ILogger<AttributionQueueService>>(),
            sp.GetRequiredService<ITrialFeatureGate>()));
        services.AddSingleton<IAttributionQueueService>(sp => sp.GetRequiredService<AttributionQueueService>());
        return services.BuildServiceProvider();
    }

    /// <summary>The photo carries no metadata yet: an empty document, an empty snapshot.</summary>
    private static object? MetadataStand(MethodInfo method) => method.Name switch
    {
        nameof(IFileMetadataService.CreateDocumentFromStorage) => new FileMetadataDocument { FilePath = string.Empty, CanWrite = true },
        nameof(IFileMetadataService.GetStorageSnapshotAsync) => Task.FromResult(new FileMetadataStorageSnapshot { ExifJson = "[]" }),
        nameof(IFileMetadataService.ComputeStorageHash) => "metadata-hash",
        _ => null
    };
}
