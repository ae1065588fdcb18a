/*
 * Holds the bindable state of a settings window: choice of AI provider, credentials and limits,
 * attribution prompt limits, proxy, theme, language and logging, licensing, the local AI runtime,
 * and the status of the image analysis, upscale, astro and geo packages. Every collaborating
 * service is optional; the parameterless constructor passes null for all of them and empty storage
 * paths. The main constructor subscribes to state events on whichever package and licensing
 * services are present, and always to the localizer's language event. Dispose reverses those
 * subscriptions and bumps two generation counters. Computed properties read the current field
 * values, not stored settings, so they reflect unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Licensing;
using SytaRio.Services.VisualIntelligence;
using SytaRio.App.Avalonia.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.Data;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

/// <summary>
/// Settings window binding contract for general, AI, and network sections.
/// </summary>
public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Any of these services may be null, as the parameterless constructor shows. The event wiring
    /// in the constructor and in Dispose tests each one before use.
    /// </summary>
    private readonly INavigationStateService? navigationStateService;
    private readonly ILocalAiManagementService? localAiManagementService;
    private readonly IImageAnalysisPackageService? imageAnalysisPackageService;
    private readonly IUpscalePackageService? upscalePackageService;
    private readonly IAstroPackageService? astroPackageService;
    private readonly IGeoPackageService? geoPackageService;
    private readonly OpenRouterModelService? openRouterModelService;
    private readonly IOpenRouterUsageService? openRouterUsageService;
    private readonly OpenRouterAiService? openRouterAiService;
    private readonly OpenAiService? openAiService;
    private readonly ILicensingService? licensingService;
    private readonly LicensingConfig? licensingConfig;
    private readonly IHttpProxyConfigurator? httpProxyConfigurator;
    private readonly IUpscaleService? upscaleService;
    private readonly IUpscaleSettingsStore? upscaleSettingsStore;
    private readonly ISystemMachineContextService? systemMachineContextService;
    /// <summary>
    /// Set on the first Dispose call so that a second call returns before unsubscribing or
    /// incrementing anything again.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Dispose increments this. A value captured before disposal therefore no longer equals the
    /// current one afterwards.
    /// </summary>
    private int providerUsageGeneration;

    /// <summary>
    /// Passes null for every service and builds ApplicationStoragePaths from two empty strings, so
    /// SharedDataPath and UserDataPath end up empty. With no services, the only subscription made
    /// is to the localizer's LanguageChanged.
    /// </summary>
    public SettingsWindowViewModel()
        : this(
            navigationStateService: null,
            storagePaths: new ApplicationStoragePaths(string.Empty, string.Empty),
            localAiManagementService: null,
            imageAnalysisPackageService: null,
            upscalePackageService: null,
            geoPackageService: null,
            openRouterModelService: null,
            openRouterUsageService: null,
            openRouterAiService: null,
            licensingService: null,
            licensingConfig: null,
            httpProxyConfigurator: null,
            upscaleService: null,
            upscaleSettingsStore: null,
            systemMachineContextService: null,
            astroPackageService: null,
            openAiService: null)
    {
    }

    /// <summary>
    /// The astro package service and the OpenAI service default to null. A caller that omits them
    /// gets no astro StateChanged subscription, and openAiService stays null.
    /// </summary>
    public SettingsWindowViewModel(
        INavigationStateService? navigationStateService,
        ApplicationStoragePaths storagePaths,
        ILocalAiManagementService? localAiManagementService,
        IImageAnalysisPackageService? imageAnalysisPackageService,
        IUpscalePackageService? upscalePackageService,
        IGeoPackageService? geoPackageService,
        OpenRouterModelService? openRouterModelService,
        IOpenRouterUsageService? openRouterUsageService,
        OpenRouterAiService? openRouterAiService,
        ILicensingService? licensingService,
        LicensingConfig? licensingConfig,
        IHttpProxyConfigurator? httpProxyConfigurator,
        IUpscaleService? upscaleService,
        IUpscaleSettingsStore? upscaleSettingsStore,
        ISystemMachineContextService? systemMachineContextService,
        IAstroPackageService? astroPackageService = null,
        OpenAiService? openAiService = null)
    {
        this.navigationStateService = navigationStateService;
        this.localAiManagementService = localAiManagementService;
        this.imageAnalysisPackageService = imageAnalysisPackageService;
        this.upscalePackageService = upscalePackageService;
        this.astroPackageService = astroPackageService;
        this.geoPackageService = geoPackageService;
        this.openRouterModelService = openRouterModelService;
        this.openRouterUsageService = openRouterUsageService;
        this.openRouterAiService = openRouterAiService;
        this.openAiService = openAiService;
        this.licensingService = licensingService;
        this.licensingConfig = licensingConfig;
        this.httpProxyConfigurator = httpProxyConfigurator;
        this.upscaleService = upscaleService;
        this.upscaleSettingsStore = upscaleSettingsStore;
        this.systemMachineContextService = systemMachineContextService;
        // The two paths are read from storagePaths once, here, and copied into properties.
        SharedDataPath = storagePaths.SharedDataPath;
        UserDataPath = storagePaths.UserDataPath;

        // Each service subscription is conditional on the service being present. Dispose repeats
        // the same null checks, so every handler added here is removed there.
        if (this.imageAnalysisPackageService is not null)
        {
            this.imageAnalysisPackageService.StateChanged += OnAnalysisPackageStateChanged;
        }

        if (this.upscalePackageService is not null)
        {
            this.upscalePackageService.StateChanged += OnUpscalePackageStateChanged;
        }

        if (this.astroPackageService is not null)
        {
            this.astroPackageService.StateChanged += OnAstroPackageStateChanged;
        }

        if (this.licensingService is not null)
        {
            this.licensingService.Changed += OnLicensingChanged;
        }

        // This subscription is unconditional. Localizer.Instance keeps a reference to this
        // handler, which keeps the view model reachable from the localizer until Dispose removes
        // it.
        Localizer.Instance.LanguageChanged += OnUsageLanguageChanged;
    }

    /// <summary>
    /// HasOpenAiModels is derived from this collection's Count.
    /// </summary>
    public ObservableCollection<AiModelCatalogEntry> OpenAiModels { get; } = [];

    [ObservableProperty]
    private string openAiApiKey = string.Empty;

    [ObservableProperty]
    private AiModelCatalogEntry? selectedOpenAiModel;

    [ObservableProperty]
    private string openAiManualModelId = string.Empty;

    /// <summary>
    /// The timeout is kept as text so the box can hold whatever is typed. It starts at 45.
    /// </summary>
    [ObservableProperty]
    private string openAiTimeoutSeconds = "45";

    [ObservableProperty]
    private string openAiOrganization = string.Empty;

    [ObservableProperty]
    private string openAiProject = string.Empty;

    [ObservableProperty]
    private bool isFetchingOpenAiModels;

    [ObservableProperty]
    private bool isTestingOpenAiConnection;

    [ObservableProperty]
    private string openAiModelStatus = string.Empty;

    [ObservableProperty]
    private string openAiConnectionStatus = string.Empty;

    private string? openAiSelectedModelId;
    private DateTime? openAiModelsFetchedAtUtc;
    /// <summary>
    /// Dispose increments this together with providerUsageGeneration.
    /// </summary>
    private int openAiSettingsGeneration;
    private int openAiFetchRequest;
    private int openAiTestRequest;

    public ObservableCollection<AiModelCatalogEntry> OpenRouterModels { get; } = [];
    public ObservableCollection<AiModelCatalogEntry> OpenRouterTextModels { get; } = [];

    /// <summary>
    /// Changing the selected model also raises change notifications for OpenRouterModelDetails and
    /// IsOpenRouterTextOverrideActive, so bound views re-read both derived values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenRouterModelDetails))]
    [NotifyPropertyChangedFor(nameof(IsOpenRouterTextOverrideActive))]
    private AiModelCatalogEntry? selectedOpenRouterModel;

    [ObservableProperty]
    private AiModelCatalogEntry? selectedOpenRouterTextModel;

    /// <summary>
    /// Key validity is the second input that raises a change notification for
    /// IsOpenRouterTextOverrideActive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenRouterTextOverrideActive))]
    private bool isOpenRouterKeyValid;

    [ObservableProperty]
    private bool isFetchingOpenRouterModels;

    [ObservableProperty]
    private bool isTestingOpenRouterConnection;

    [ObservableProperty]
    private string openRouterModelStatus = string.Empty;

    [ObservableProperty]
    private string openRouterQuotaStatus = string.Empty;

    [ObservableProperty]
    private bool proxyEnabled;

    [ObservableProperty]
    private string theme = "dark";

    [ObservableProperty]
    private string uiLanguage = "en";

    [ObservableProperty]
    private string loggingVerbosity = "info";

    /// <summary>
    /// Field initializers that call Localizer.Tr translate once, when the instance is created, in
    /// the language active at that moment.
    /// </summary>
    [ObservableProperty]
    private string statusMessage = Localizer.Tr("SettingsWindowVm_DefaultStatus");

    private AiProviderSettings loadedAiSettings = new();

    /// <summary>
    /// Holds a display name from AiProviderOptions, not a kind id. IsDirectOpenAiSelected turns it
    /// back into a kind through ResolveSelectedProviderKind. The default comes from the same
    /// GetDisplayName call as the first option.
    /// </summary>
    [ObservableProperty]
    private string selectedAiProvider = AiBackendKinds.GetDisplayName("managed-local");

    [ObservableProperty]
    private string openRouterApiKey = string.Empty;

    [ObservableProperty]
    private string openRouterModelId = string.Empty;

    /// <summary>
    /// The default base URL is OpenRouter's public API root. The user can change it.
    /// </summary>
    [ObservableProperty]
    private string openRouterBaseUrl = "https://openrouter.ai/api/v1";

    /// <summary>
    /// A manual model id also changes what OpenRouterModelDetails shows, so edits here notify it as
    /// well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenRouterModelDetails))]
    private string openRouterManualModelId = string.Empty;

    [ObservableProperty]
    private string openRouterTimeoutSeconds = "45";

    /// <summary>
    /// OpenRouterMinimumBalanceLabel embeds this text, so every edit notifies the label. With the
    /// default, the label is formatted with "0.10".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenRouterMinimumBalanceLabel))]
    private string openRouterMinimumBalance = "0.10";

    private AttributionPromptSettings loadedAttributionSettings = new();

    /// <summary>
    /// These three defaults (4800, 2 and 0) are formatted with the invariant culture, so the result
    /// does not depend on the user's locale.
    /// </summary>
    [ObservableProperty]
    private string attributionMaxTokens = 4800.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string attributionModelRetries = 2.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string attributionKeywordTopUpRetries = 0.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The endpoint kind is also stored as a display name; IsDirectOpenAiSelected converts it back
    /// through ResolveExternalEndpointKind. Its default pairs with a base URL on the loopback
    /// address at port 11434, the port Ollama listens on by default.
    /// </summary>
    [ObservableProperty]
    private string externalEndpointKind = ExternalAiEndpointKinds.GetDisplayName("ollama");

    [ObservableProperty]
    private string externalBaseUrl = "http://127.0.0.1:11434";

    [ObservableProperty]
    private string externalApiKey = string.Empty;

    [ObservableProperty]
    private string externalModelId = string.Empty;

    [ObservableProperty]
    private string proxyAddress = string.Empty;

    [ObservableProperty]
    private string proxyUsername = string.Empty;

    [ObservableProperty]
    private string proxyPassword = string.Empty;

    /// <summary>
    /// Local addresses bypass the proxy unless the user clears this flag.
    /// </summary>
    [ObservableProperty]
    private bool proxyBypassOnLocal = true;

    /// <summary>
    /// The four provider options are built from kind ids through GetDisplayName, so the list shows
    /// display names only.
    /// </summary>
    public IReadOnlyList<string> AiProviderOptions { get; } =
    [
        AiBackendKinds.GetDisplayName("managed-local"),
        AiBackendKinds.GetDisplayName("openrouter"),
        AiBackendKinds.GetDisplayName("openai"),
        AiBackendKinds.GetDisplayName("external-endpoint")
    ];

    public IReadOnlyList<string> ExternalEndpointKindOptions { get; } =
    [
        ExternalAiEndpointKinds.GetDisplayName("ollama"),
        ExternalAiEndpointKinds.GetDisplayName("openai-compatible")
    ];

    /// <summary>
    /// These three option lists hold plain ids. The defaults "dark", "en" and "info" for the
    /// matching properties each appear in their list.
    /// </summary>
    public IReadOnlyList<string> ThemeOptions { get; } = ["dark", "light"];

    public IReadOnlyList<string> UiLanguageOptions { get; } = ["en", "ru"];

    public IReadOnlyList<string> LoggingVerbosityOptions { get; } = ["info", "process", "debug"];

    /// <summary>
    /// Four fixed rows, translated once when the instance is created.
    /// </summary>
    public ObservableCollection<string> PortStatusRows { get; } =
    [
        Localizer.Tr("SettingsWindowVm_PortStatus_1"),
        Localizer.Tr("SettingsWindowVm_PortStatus_2"),
        Localizer.Tr("SettingsWindowVm_PortStatus_3"),
        Localizer.Tr("SettingsWindowVm_PortStatus_4")
    ];

    [ObservableProperty]
    private string licenseStatusText = string.Empty;

    [ObservableProperty]
    private string licenseTypeText = string.Empty;

    [ObservableProperty]
    private string licenseValidUntilText = string.Empty;

    [ObservableProperty]
    private string licenseModulesText = string.Empty;

    [ObservableProperty]
    private string licenseKeyInput = string.Empty;

    [ObservableProperty]
    private string licenseActionStatus = string.Empty;

    /// <summary>
    /// Busy state also raises a change notification for CanUseLicenseNetwork, so controls bound to
    /// it refresh whenever an operation starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseLicenseNetwork))]
    private bool isLicensingBusy;

    [ObservableProperty]
    private bool isLocalAiBusy;

    [ObservableProperty]
    private string localAiStatus = "Not loaded.";

    [ObservableProperty]
    private string hardwareSummary = string.Empty;

    [ObservableProperty]
    private string recommendationExplanation = string.Empty;

    [ObservableProperty]
    private string serverStatus = string.Empty;

    [ObservableProperty]
    private string componentsSummary = string.Empty;

    [ObservableProperty]
    private string activePackDisplay = string.Empty;

    [ObservableProperty]
    private bool platformSupported = true;

    [ObservableProperty]
    private string unsupportedReason = string.Empty;

    [ObservableProperty]
    private string runtimeVersionSummary = string.Empty;

    public ObservableCollection<LocalAiRuntimeOption> RuntimeOptions { get; } = [];

    public ObservableCollection<LocalAiModelPackOption> ModelPackOptions { get; } = [];

    [ObservableProperty]
    private bool serverRunning;

    [ObservableProperty]
    private LocalAiRuntimeOption? selectedRuntime;

    [ObservableProperty]
    private LocalAiModelPackOption? selectedPack;

    [ObservableProperty]
    private bool updateAvailable;

    [ObservableProperty]
    private bool rollbackAvailable;

    [ObservableProperty]
    private bool isAnalysisPackageBusy;

    [ObservableProperty]
    private bool isAnalysisPackageInstalled;

    [ObservableProperty]
    private string analysisPackageStatus = "Not loaded.";

    [ObservableProperty]
    private string analysisFeatureState = string.Empty;

    [ObservableProperty]
    private string analysisPackageValidation = string.Empty;

    [ObservableProperty]
    private string analysisPackageInstallPath = string.Empty;

    [ObservableProperty]
    private bool isUpscalePackageBusy;

    [ObservableProperty]
    private bool isUpscalePackageInstalled;

    [ObservableProperty]
    private string upscalePackageStatus = Localizer.Tr("SettingsWindow_Ai_Upscale_Status_NotInstalled");

    [ObservableProperty]
    private string upscalePackageValidation = string.Empty;

    [ObservableProperty]
    private string upscalePackageInstallPath = string.Empty;

    [ObservableProperty]
    private bool isAstroPackageBusy;

    [ObservableProperty]
    private bool isAstroPackageInstalled;

    [ObservableProperty]
    private string astroPackageStatus = Localizer.Tr("SettingsWindow_Ai_Astro_Status_NotInstalled");

    [ObservableProperty]
    private string astroPackageValidation = string.Empty;

    [ObservableProperty]
    private string astroPackageInstallPath = string.Empty;

    /// <summary>
    /// Declared as an observable property so that a whole new collection can be assigned and bound
    /// lists are notified of it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<UpscaleAcceleratorOption> upscaleAcceleratorOptions = [];

    [ObservableProperty]
    private ObservableCollection<UpscaleGpuOption> upscaleGpuOptions = [];

    [ObservableProperty]
    private UpscaleAcceleratorOption? selectedUpscaleAccelerator;

    [ObservableProperty]
    private UpscaleGpuOption? selectedUpscaleGpu;

    [ObservableProperty]
    private bool isTestingUpscaleAcceleration;

    [ObservableProperty]
    private string upscaleAccelerationTestStatus = string.Empty;

    private bool suppressUpscaleAccelerationPersist;

    [ObservableProperty]
    private bool isGeoPackageBusy;

    [ObservableProperty]
    private bool hasGeoRuntimeWarning;

    [ObservableProperty]
    private string geoRuntimeModeText = Localizer.Tr("SettingsWindowVm_Unavailable");

    [ObservableProperty]
    private string geoRuntimeWarningText = Localizer.Tr("SettingsWindowVm_Geo_DefaultHint");

    [ObservableProperty]
    private string geoPackageStatus = Localizer.Tr("SettingsWindowVm_Ready");

    /// <summary>
    /// The lite and extended geo packages each have the same five fields: installed flag, status,
    /// size, path and install-button label. Both start as not installed, with the install label.
    /// </summary>
    [ObservableProperty]
    private bool isLiteGeoInstalled;

    [ObservableProperty]
    private string liteGeoStatusText = Localizer.Tr("SettingsWindowVm_NotInstalled");

    [ObservableProperty]
    private string liteGeoSizeText = Localizer.Tr("SettingsWindowVm_NotInstalled");

    [ObservableProperty]
    private string liteGeoPathText = string.Empty;

    [ObservableProperty]
    private string liteGeoInstallLabel = Localizer.Tr("SettingsWindowVm_Geo_Install");

    [ObservableProperty]
    private bool isExtendedGeoInstalled;

    [ObservableProperty]
    private string extendedGeoStatusText = Localizer.Tr("SettingsWindowVm_NotInstalled");

    [ObservableProperty]
    private string extendedGeoSizeText = Localizer.Tr("SettingsWindowVm_NotInstalled");

    [ObservableProperty]
    private string extendedGeoPathText = string.Empty;

    [ObservableProperty]
    private string extendedGeoInstallLabel = Localizer.Tr("SettingsWindowVm_Geo_Install");

    /// <summary>
    /// Sets the disposed flag first, so a repeated call stops at the guard. It then bumps the
    /// generation counters and detaches every handler the constructor attached.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Both generation counters change here, before any handler is removed.
        providerUsageGeneration++;
        openAiSettingsGeneration++;
        Localizer.Instance.LanguageChanged -= OnUsageLanguageChanged;

        if (imageAnalysisPackageService is not null)
        {
            imageAnalysisPackageService.StateChanged -= OnAnalysisPackageStateChanged;
        }

        if (upscalePackageService is not null)
        {
            upscalePackageService.StateChanged -= OnUpscalePackageStateChanged;
        }

        if (astroPackageService is not null)
        {
            astroPackageService.StateChanged -= OnAstroPackageStateChanged;
        }

        if (licensingService is not null)
        {
            licensingService.Changed -= OnLicensingChanged;
        }
    }

    /// <summary>
    /// Builds a throwaway AiProviderSettings from the current provider, endpoint kind and base URL
    /// fields, so the answer reflects unsaved choices. Only the inspector decides what counts as
    /// direct OpenAI.
    /// </summary>
    public bool IsDirectOpenAiSelected =>
        AiProviderSettingsInspector.IsDirectOpenAi(new AiProviderSettings
        {
            ActiveProviderKind = ResolveSelectedProviderKind(),
            ExternalEndpoint = new ExternalEndpointAiSettings
            {
                EndpointKind = ResolveExternalEndpointKind(),
                BaseUrl = ExternalBaseUrl
            }
        });

    /// <summary>
    /// Holds the localized message only when direct OpenAI is selected; for any other provider it
    /// is an empty string.
    /// </summary>
    public string ExternalProviderUsageStatus =>
        IsDirectOpenAiSelected
            ? Localizer.Tr("AI_ProviderUsage_OpenAiBalanceUnavailable")
            : string.Empty;

    /// <summary>The label above the minimum-balance box, showing the amount it holds.</summary>
    public string OpenRouterMinimumBalanceLabel =>
        Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_MinimumBalance", OpenRouterMinimumBalance);

    /// <summary>
    /// These properties have no backing field and embed localized text, so only an explicit
    /// notification makes bound views pick up the new language.
    /// </summary>
    private void OnUsageLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ExternalProviderUsageStatus));
        OnPropertyChanged(nameof(OpenAiModelValidationMessage));
        OnPropertyChanged(nameof(OpenRouterMinimumBalanceLabel));
    }

    /// <summary>
    /// Reads the collection's Count at each get, so it is true as soon as one entry exists.
    /// </summary>
    public bool HasOpenAiModels => OpenAiModels.Count > 0;

    public string OpenAiModelValidationMessage
    {
        get
        {
            // Builds OpenAI settings from the current fields and resolves the model id they imply.
            // Nothing is shown when no id resolves (null) or when the catalog supports it. For an
            // unsupported id such as "x", the formatted warning embeds "x".
            var modelId = BuildOpenAiSettingsFromFields().ResolveModelId();
            if (modelId is null || OpenAiAttributionModelCatalog.IsSupported(modelId))
            {
                return string.Empty;
            }

            // The message is rebuilt on every get. Because OnUsageLanguageChanged notifies this
            // property, it also appears in the new language after a switch.
            return Localizer.TrFormat("SettingsWindow_OpenAi_UnsupportedModelFormat", modelId);
        }
    }
}
