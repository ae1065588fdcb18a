/*
 * Backs the AI attribution window: it collects prompt settings for the selected source files,
 * shows the attribution queue's jobs and items, and exposes the selected item's generated metadata
 * for editing, quality review and stock validation. The window is its own DataContext and raises
 * PropertyChanged itself, so every bindable property goes through SetProperty or
 * OnPropertyChanged. Queue changes arrive through the queue service's StateChanged event, and a
 * 200 ms background-priority timer batches the refreshes that follow. Choosing a job reloads its
 * items, and choosing an item refills the editor and the quality, validation and preview fields.
 * Background work runs fire-and-forget through ObserveBackgroundTask, which logs failures instead
 * of letting them go unobserved.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Converters;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Resource key, not display text; it is passed to the localizer wherever several selected
    /// items hold different values.
    /// </summary>
    private const string MultipleValuesPlaceholderResourceKey = "AiAttributionWindow_Common_MultipleValues";
    private const string Bullet = "•";
    /// <summary>
    /// Dirty flag and cancellation source for saving the selection prompt hints; replacing the
    /// source lets a newer save supersede a pending one.
    /// </summary>
    private bool _selectionPromptHintsDirty;
    private System.Threading.CancellationTokenSource? _selectionPromptHintsPersistCts;
    private readonly IAttributionQueueService _queueService;
    private readonly IAiModerationService _moderationService;
    private readonly INavigationStateService _navigationStateService;
    private readonly ICatalogService _catalogService;
    private readonly IGeoPlaceResolverService _geoPlaceResolverService;
    private readonly IMetadataValidationService _metadataValidationService;
    /// <summary>
    /// The fields marked nullable are resolved as optional services and may stay null, so every use
    /// must tolerate their absence.
    /// </summary>
    private readonly IStockRuleCatalog? _stockRuleCatalog;
    private readonly IStockProfileService _stockProfileService;
    private readonly IOpenRouterQuotaService? _openRouterQuotaService;
    private readonly IOpenRouterUsageService? _openRouterUsageService;
    private readonly IAiQualityPipelineService _aiQualityPipelineService;
    private readonly IAutoContextService? _autoContextService;
    /// <summary>
    /// Created once in the constructor and reused, so repeated restarts collapse bursts of queue
    /// events into one refresh.
    /// </summary>
    private readonly DispatcherTimer _queueRefreshDebounceTimer;
    private System.Threading.CancellationTokenSource? _selectedItemValidationCts;

    private IReadOnlyList<AttributionSourceFile> _selection = Array.Empty<AttributionSourceFile>();
    private AttributionJobRecord? _selectedJob;
    private AttributionItemRecord? _selectedItem;
    /// <summary>
    /// Instance field initializers cannot call instance members, so L must be a static helper;
    /// these defaults are localized once, at construction.
    /// </summary>
    private string _selectionSummary = L("AiAttributionWindow_Selection_NoFiles");
    private string _localAiConfigurationSummary = L("AiAttributionWindow_Configuration_ProviderRequired");
    private string _openRouterQuotaSummary = string.Empty;
    private bool _isDirectOpenAiProvider;
    private int _providerUsageGeneration;
    private bool _providerUsageClosed;
    private string _queueStatusText = L("AiAttributionWindow_Queue_NoJobs");
    /// <summary>
    /// Numeric settings are held as text so the bound text boxes accept any input; they are parsed
    /// only where a number is needed, as in BatchWorkloadSummaryText.
    /// </summary>
    private string _keywordsCountText = "40";
    private string _maxTokensText = "4800";
    private string _modelRetryRequestsText = "2";
    private string _keywordTopUpRequestsText = "0";
    private string _languageText = L("AiAttributionWindow_Prompt_DefaultLanguage");
    private AttributionPromptStyle _selectedStyle;
    private AttributionPromptTone _selectedTone;
    private string _requiredKeywordsText = string.Empty;
    private string _excludedKeywordsText = string.Empty;
    private string _placeHintText = string.Empty;
    private string _objectHintText = string.Empty;
    private string _promptHintText = string.Empty;
    private bool _singleWordKeywordsOnly;
    /// <summary>
    /// Moderation before applying, skipping already filled files and writing to the file all start
    /// enabled; per-image mode is the default batch mode.
    /// </summary>
    private bool _moderateBeforeApplying = true;
    private bool _autoRequeueFailedItems;
    private bool _skipAlreadyFilledFiles = true;
    private bool _writeToFile = true;
    private bool _isPerImageMode = true;
    private bool _isApplyingSelectedItemEditor;
    private string _editedTitle = string.Empty;
    private string _editedHeadline = string.Empty;
    private string _editedPrimaryCategory = string.Empty;
    private string _editedSupplementalCategories = string.Empty;
    private string _editedDescription = string.Empty;
    private string _editedKeywords = string.Empty;
    private string _selectedItemSummary = L("AiAttributionWindow_Moderation_SelectItem");
    private string _selectedItemPreviewPath = string.Empty;
    private Bitmap? _selectedItemPreviewImage;
    private System.Threading.CancellationTokenSource? _selectedItemPreviewCts;
    private string _moderationStatusText = L("AiAttributionWindow_Moderation_QueueHint");
    private string _selectedItemErrorText = string.Empty;
    private string _selectedItemQualityLevelText = L("AiAttributionWindow_Quality_Unavailable");
    private string _selectedItemQualitySummary = L("AiAttributionWindow_Quality_SelectItemSummary");
    private string _selectedItemQualityIssuesText = string.Empty;
    private string _selectedItemQualitySuggestionsText = string.Empty;
    private string _selectedItemWeakWarningText = string.Empty;
    private string _selectedItemExplainabilitySummary = L("AiAttributionWindow_Explainability_Unavailable");
    private string _moderationQueueSummaryText = L("AiAttributionWindow_Moderation_NoItems");
    private string _moderationKeyboardHintText = L("AiAttributionWindow_Moderation_KeyboardHintShort");
    /// <summary>
    /// Each badge and validation brush gets its own SolidColorBrush instance; the two grays, 82 and
    /// 106 per channel at full opacity, are the neutral starting colors.
    /// </summary>
    private IBrush _selectedItemQualityBadgeBrush = new SolidColorBrush(Color.FromRgb(82, 82, 82), 1);
    private StockProviderType _selectedValidationProvider = StockProviderType.GenericCsv;
    private string _selectedValidationBadgeText = L("AiAttributionWindow_Validation_Unavailable");
    private string _selectedValidationSummary = L("AiAttributionWindow_Validation_SelectItemSummary");
    private string _selectedValidationIssuesText = string.Empty;
    private IBrush _selectedValidationBadgeBrush = new SolidColorBrush(Color.FromRgb(82, 82, 82), 1);
    private IBrush _editedTitleValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    private IBrush _editedHeadlineValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    private IBrush _editedDescriptionValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    private IBrush _editedPrimaryCategoryValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    private IBrush _editedSupplementalCategoriesValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    private IBrush _editedKeywordsValidationBrush = new SolidColorBrush(Color.FromRgb(106, 106, 106), 1);
    /// <summary>
    /// Set while the queue is being reloaded so that assigning SelectedJob during the reload does
    /// not start a second item refresh.
    /// </summary>
    private bool _isRefreshing;
    private bool _isApplyingPromptSettings;
    private bool _hasLoadedPromptSettings;
    private System.Threading.CancellationTokenSource? _promptSettingsPersistCts;
    private GeoPlaceResolutionResult? _currentPlaceResolution;
    /// <summary>
    /// True only while the place hint holds an automatically resolved value; any write through
    /// PlaceHintText clears it.
    /// </summary>
    private bool _isPlaceHintAutoResolved;
    private const int SelectedItemPreviewDecodeWidth = 640;
    private const int ListedIssueLimit = 8;

    public AiAttributionWindow(
        IAttributionQueueService queueService,
        IAiModerationService moderationService,
        INavigationStateService navigationStateService,
        ICatalogService catalogService,
        IGeoPlaceResolverService geoPlaceResolverService,
        IMetadataValidationService metadataValidationService,
        IStockProfileService stockProfileService,
        IOpenRouterQuotaService? openRouterQuotaService,
        IAiQualityPipelineService aiQualityPipelineService,
        IAutoContextService? autoContextService)
    {
        // The collections are created before InitializeComponent so bindings made while loading
        // the markup find non-null sources.
        Jobs = new ObservableCollection<AttributionJobRecord>();
        Items = new ObservableCollection<AttributionItemRecord>();
        SelectedItemExplainabilityItems = new ObservableCollection<ExplainabilityItem>();
        StockProviders = Enum.GetValues<StockProviderType>();
        InitializeComponent();
        DataContext = this;

        _queueService = queueService;
        _moderationService = moderationService;
        _navigationStateService = navigationStateService;
        _catalogService = catalogService;
        _geoPlaceResolverService = geoPlaceResolverService;
        _metadataValidationService = metadataValidationService;
        _stockProfileService = stockProfileService;        _openRouterQuotaService = openRouterQuotaService;
        // GetService returns null when a service is not registered, and App.Services may itself be
        // null, so these two fields can end up null.
        _openRouterUsageService = App.Services?.GetService<IOpenRouterUsageService>();
        _stockRuleCatalog = App.Services?.GetService<IStockRuleCatalog>();
        _aiQualityPipelineService = aiQualityPipelineService;
        _autoContextService = autoContextService;

        // Background priority keeps the refresh tick behind input and rendering work on the UI
        // thread.
        _queueRefreshDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _queueRefreshDebounceTimer.Tick += QueueRefreshDebounceTimer_Tick;

        if (_queueService != null)
        {
            _queueService.StateChanged += QueueService_StateChanged;
        }

        PromptStyles = Enum.GetValues<AttributionPromptStyle>();
        PromptTones = Enum.GetValues<AttributionPromptTone>();
        // Tunnel routing lets the window see key presses before the focused child control handles
        // them.
        AddHandler(KeyDownEvent, AiAttributionWindow_PreviewKeyDown, RoutingStrategies.Tunnel);
        Opened += AiAttributionWindow_Opened;
        Closed += AiAttributionWindow_Closed;
        // Localizer.Instance holds this subscription, and through it a reference to the window,
        // until it is removed.
        Localizer.Instance.LanguageChanged += ProviderUsageLanguageChanged;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<MetadataPreviewBadgeStateChangedEventArgs>? PreviewBadgeStateChanged;

    /// <summary>
    /// Observes a fire-and-forget background task so unhandled exceptions route through Serilog.
    /// </summary>
    /// <param name="task">Task to observe.</param>
    /// <param name="operationName">Human-readable operation name used in logs.</param>
    private static void ObserveBackgroundTask(Task task, string operationName)
    {
        // A task that has already finished is checked inline, so no continuation is scheduled for
        // it.
        if (task.IsCompleted)
        {
            if (task.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException to the innermost failure; the
                // raw Exception is the fallback if that yields null.
                Log.Warning(task.Exception?.GetBaseException() ?? task.Exception!,
                    "[BACKGROUND] AiAttributionWindow task failed. Operation={Operation}", operationName);
            }

            // Canceled or successful completed tasks return here without logging.
            return;
        }

        // The continuation runs only for faulted tasks, on the default scheduler rather than the
        // UI thread, and with CancellationToken.None so the logging itself can never be canceled;
        // reading Exception marks the failure as observed.
        task.ContinueWith(
            completedTask =>
            {
                if (completedTask.IsCanceled)
                {
                    return;
                }

                Exception? ex = completedTask.Exception?.GetBaseException() ?? completedTask.Exception;
                if (ex != null)
                {
                    Log.Warning(ex,
                        "[BACKGROUND] AiAttributionWindow task failed. Operation={Operation}", operationName);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Observes a background task that returns another task by unwrapping it.
    /// </summary>
    /// <param name="task">Task to observe.</param>
    /// <param name="operationName">Human-readable operation name used in logs.</param>
    private static void ObserveBackgroundTask(Task<Task> task, string operationName)
    {
        // Unwrap returns a proxy that completes with the inner task, so a failure inside the inner
        // task is logged rather than only a failure of the outer one.
        ObserveBackgroundTask(task.Unwrap(), operationName);
    }

    /// <summary>
    /// Localizes the status of an AI attribution item.
    /// </summary>
    /// <param name="status">Persisted item status.</param>
    /// <returns>Localized status text.</returns>
    internal static string LocalizeAttributionItemStatus(AttributionItemStatus status)
    {
        // Wraps the shared status text helper so bindings and converters can reach it through this
        // window type.
        return AttributionStatusText.ForItem(status);
    }

    /// <summary>
    /// Localizes the status of an AI attribution job.
    /// </summary>
    /// <param name="status">Persisted job status.</param>
    /// <returns>Localized status text.</returns>
    internal static string LocalizeAttributionJobStatus(AttributionJobStatus status)
    {
        return AttributionStatusText.ForJob(status);
    }

    public ObservableCollection<AttributionJobRecord> Jobs { get; }

    public ObservableCollection<AttributionItemRecord> Items { get; }

    public ObservableCollection<ExplainabilityItem> SelectedItemExplainabilityItems { get; }

    public Array PromptStyles { get; }

    public Array PromptTones { get; }

    public Array StockProviders { get; }

    public AttributionJobRecord? SelectedJob
    {
        get => _selectedJob;
        set
        {
            // Reference comparison means that assigning an equal but different record instance
            // still counts as a change and triggers a reload.
            if (ReferenceEquals(_selectedJob, value))
            {
                return;
            }

            _selectedJob = value;
            OnPropertyChanged(nameof(SelectedJob));

            // Items are reloaded only for selection changes made outside a queue refresh.
            if (!_isRefreshing)
            {
                ObserveBackgroundTask(RefreshItemsAsync(), "AI attribution window item refresh from selected job change");
            }
        }
    }

    public AttributionItemRecord? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (ReferenceEquals(_selectedItem, value))
            {
                return;
            }

            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
            // The can-do flags and the weak-result flag are computed from the selected item, so
            // they are re-announced together with it before the editor is refilled.
            OnPropertyChanged(nameof(SelectedItemHasWeakResult));
            OnPropertyChanged(nameof(CanRetrySameModelSelectedItem));
            OnPropertyChanged(nameof(CanApplyWeakSelectedItem));
            OnPropertyChanged(nameof(CanSelectPreviousItem));
            OnPropertyChanged(nameof(CanSelectNextItem));
            UpdateSelectedItemEditor();
        }
    }

    public string SelectionSummary
    {
        get => _selectionSummary;
        private set => SetProperty(ref _selectionSummary, value);
    }

    public string LocalAiConfigurationSummary
    {
        get => _localAiConfigurationSummary;
        private set => SetProperty(ref _localAiConfigurationSummary, value);
    }

    public string OpenRouterQuotaSummary
    {
        get => _openRouterQuotaSummary;
        private set => SetProperty(ref _openRouterQuotaSummary, value);
    }

    public bool IsDirectOpenAiProvider
    {
        get => _isDirectOpenAiProvider;
        private set => SetProperty(ref _isDirectOpenAiProvider, value);
    }

    /// <summary>
    /// Re-localizes the usage summary after a language switch, but only in direct provider mode;
    /// other modes leave the current text as is.
    /// </summary>
    private void ProviderUsageLanguageChanged(object? sender, EventArgs e)
    {
        if (IsDirectOpenAiProvider)
        {
            OpenRouterQuotaSummary = L("AI_ProviderUsage_OpenAiBalanceUnavailable");
        }
    }

    /// <summary>
    /// Async void handler, so the try/catch is what keeps a launcher failure from escaping onto the
    /// UI thread; the failure is logged as a warning.
    /// </summary>
    private async void OpenAiBillingButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsDirectOpenAiProvider)
        {
            return;
        }
        try
        {
            await Launcher.LaunchUriAsync(new Uri("https://platform.openai.com/settings/organization/billing/overview"));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open OpenAI Billing.");
        }
    }

    public string QueueStatusText
    {
        get => _queueStatusText;
        private set => SetProperty(ref _queueStatusText, value);
    }

    public string KeywordsCountText
    {
        get => _keywordsCountText;
        set => SetProperty(ref _keywordsCountText, value);
    }

    public string KeywordTopUpRequestsText
    {
        get => _keywordTopUpRequestsText;
        set => SetProperty(ref _keywordTopUpRequestsText, value);
    }

    public string MaxTokensText
    {
        get => _maxTokensText;
        set => SetProperty(ref _maxTokensText, value);
    }

    public string ModelRetryRequestsText
    {
        get => _modelRetryRequestsText;
        set => SetProperty(ref _modelRetryRequestsText, value);
    }

    public string LanguageText
    {
        get => _languageText;
        set => SetProperty(ref _languageText, value);
    }

    public AttributionPromptStyle SelectedStyle
    {
        get => _selectedStyle;
        set => SetProperty(ref _selectedStyle, value);
    }

    public AttributionPromptTone SelectedTone
    {
        get => _selectedTone;
        set => SetProperty(ref _selectedTone, value);
    }

    public string RequiredKeywordsText
    {
        get => _requiredKeywordsText;
        set => SetProperty(ref _requiredKeywordsText, value);
    }

    public string ExcludedKeywordsText
    {
        get => _excludedKeywordsText;
        set => SetProperty(ref _excludedKeywordsText, value);
    }

    public string PlaceHintText
    {
        get => _placeHintText;
        set
        {
            // The flag is cleared before the value is stored, even when the value is unchanged, so
            // code that fills the hint automatically has to set the flag after assigning.
            _isPlaceHintAutoResolved = false;
            SetProperty(ref _placeHintText, value);
        }
    }

    /// <summary>
    /// Locating needs exactly one selected file and a current resolution that reports location
    /// data; with zero or several files it is false.
    /// </summary>
    public bool CanLocatePlaceHint => _selection.Count == 1
        && _currentPlaceResolution?.HasAnyLocationData == true;

    public string ObjectHintText
    {
        get => _objectHintText;
        set => SetProperty(ref _objectHintText, value);
    }

    public string PromptHintText
    {
        get => _promptHintText;
        set => SetProperty(ref _promptHintText, value);
    }

    public bool SingleWordKeywordsOnly
    {
        get => _singleWordKeywordsOnly;
        set => SetProperty(ref _singleWordKeywordsOnly, value);
    }

    public bool ModerateBeforeApplying
    {
        get => _moderateBeforeApplying;
        set => SetProperty(ref _moderateBeforeApplying, value);
    }

    public bool AutoRequeueFailedItems
    {
        get => _autoRequeueFailedItems;
        set => SetProperty(ref _autoRequeueFailedItems, value);
    }

    /// <summary>
    /// Plain auto-property: changing it raises no PropertyChanged, so bindings only read its value
    /// when they are created.
    /// </summary>
    public bool OverwriteExistingMetadata { get; set; } = false;

    public bool SkipAlreadyFilledFiles
    {
        get => _skipAlreadyFilledFiles;
        set => SetProperty(ref _skipAlreadyFilledFiles, value);
    }

    public bool WriteToFile
    {
        get => _writeToFile;
        set => SetProperty(ref _writeToFile, value);
    }

    public bool IsPerImageMode
    {
        get => _isPerImageMode;
        set
        {
            // When SetProperty returns false, the early return skips the notification for the
            // inverse property.
            if (!SetProperty(ref _isPerImageMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsGenerateOnceMode));
        }
    }

    /// <summary>
    /// Mirror of IsPerImageMode with no field of its own; setting it routes through IsPerImageMode,
    /// so both properties stay consistent and both are notified.
    /// </summary>
    public bool IsGenerateOnceMode
    {
        get => !IsPerImageMode;
        set
        {
            // Ignores writes that would leave the mode unchanged.
            if (value == !IsPerImageMode)
            {
                return;
            }

            IsPerImageMode = !value;
        }
    }

    public string BatchModeSummaryText => IsPerImageMode
        ? L("AiAttributionWindow_Batch_Mode_PerImage_Summary")
        : L("AiAttributionWindow_Batch_Mode_Shared_Summary");

    public string BatchModeDescriptionText => IsPerImageMode
        ? L("AiAttributionWindow_Batch_Mode_PerImage_Description")
        : L("AiAttributionWindow_Batch_Mode_Shared_Description");

    public string BatchWorkloadSummaryText
    {
        get
        {
            // With no files selected, the empty-workload text is returned before any parsing.
            if (_selection.Count == 0)
            {
                return L("AiAttributionWindow_Batch_Workload_Empty");
            }

            int selectedFileCount = _selection.Count;
            // Shared mode sends a single source through the model whatever the selection size.
            int sourceFileCount = IsPerImageMode ? selectedFileCount : 1;
            // Defaults of 2 and 0 are passed to ParseNonNegativeInt for the retry and top-up
            // counts.
            int retryRequestCount = ParseNonNegativeInt(ModelRetryRequestsText, 2);
            int keywordTopUpRequestCount = ParseNonNegativeInt(KeywordTopUpRequestsText, 0);
            // Each source costs one initial request plus its retries and top-ups: 5 files in
            // per-image mode with 2 retries and 0 top-ups gives 5 × (1 + 2 + 0) = 15; the same
            // settings in shared mode give 1 × 3 = 3.
            int initialRequestCount = sourceFileCount * (1 + retryRequestCount + keywordTopUpRequestCount);
            return LF(
                "AiAttributionWindow_Batch_Workload_Format",
                selectedFileCount,
                sourceFileCount,
                initialRequestCount);
        }
    }

    public string BatchModerationSummaryText => ModerateBeforeApplying
        ? L("AiAttributionWindow_Batch_Moderation_Enabled")
        : L("AiAttributionWindow_Batch_Moderation_Disabled");

    /// <summary>
    /// Empty selection is checked first, then the batch mode picks the format; both formats receive
    /// the full selected file count.
    /// </summary>
    public string BatchQueueSummaryText => _selection.Count == 0
        ? L("AiAttributionWindow_Batch_QueueImpact_Empty")
        : IsPerImageMode
            ? LF("AiAttributionWindow_Batch_QueueImpact_PerImage", _selection.Count)
            : LF("AiAttributionWindow_Batch_QueueImpact_Shared", _selection.Count);

    public string EditedTitle
    {
        get => _editedTitle;
        set => SetProperty(ref _editedTitle, value);
    }

    public string EditedHeadline
    {
        get => _editedHeadline;
        set => SetProperty(ref _editedHeadline, value);
    }

    public string EditedDescription
    {
        get => _editedDescription;
        set => SetProperty(ref _editedDescription, value);
    }

    public string EditedPrimaryCategory
    {
        get => _editedPrimaryCategory;
        set
        {
            // The display text is recomputed from the category, so it is notified only when
            // SetProperty reports that the category really changed.
            if (!SetProperty(ref _editedPrimaryCategory, value))
            {
                return;
            }

            OnPropertyChanged(nameof(EditedPrimaryCategoryDisplayText));
        }
    }

    /// <summary>
    /// Computed on every read from the catalog's display lookup; it has no backing field.
    /// </summary>
    public string EditedPrimaryCategoryDisplayText =>
        AttributionPrimaryCategoryCatalog.GetDisplayText(EditedPrimaryCategory);

    public string EditedSupplementalCategories
    {
        get => _editedSupplementalCategories;
        set => SetProperty(ref _editedSupplementalCategories, value);
    }

    public string EditedKeywords
    {
        get => _editedKeywords;
        set => SetProperty(ref _editedKeywords, value);
    }

    public StockProviderType SelectedValidationProvider
    {
        get => _selectedValidationProvider;
        set => SetProperty(ref _selectedValidationProvider, value);
    }

    public string SelectedItemSummary
    {
        get => _selectedItemSummary;
        private set => SetProperty(ref _selectedItemSummary, value);
    }

    public string SelectedItemPreviewPath
    {
        get => _selectedItemPreviewPath;
        private set
        {
            // A preview load is scheduled only when the path actually changes, so reassigning the
            // same path does not decode the image again.
            if (!SetProperty(ref _selectedItemPreviewPath, value))
            {
                return;
            }

            ScheduleSelectedItemPreviewLoad(value);
        }
    }

    public Bitmap? SelectedItemPreviewImage
    {
        get => _selectedItemPreviewImage;
        private set => SetProperty(ref _selectedItemPreviewImage, value);
    }

    public string ModerationStatusText
    {
        get => _moderationStatusText;
        private set => SetProperty(ref _moderationStatusText, value);
    }

    public string SelectedItemErrorText
    {
        get => _selectedItemErrorText;
        private set => SetProperty(ref _selectedItemErrorText, value);
    }

    public string SelectedItemQualityLevelText
    {
        get => _selectedItemQualityLevelText;
        private set => SetProperty(ref _selectedItemQualityLevelText, value);
    }

    public string SelectedItemQualitySummary
    {
        get => _selectedItemQualitySummary;
        private set => SetProperty(ref _selectedItemQualitySummary, value);
    }

    public string SelectedItemQualityIssuesText
    {
        get => _selectedItemQualityIssuesText;
        private set => SetProperty(ref _selectedItemQualityIssuesText, value);
    }

    public string SelectedItemQualitySuggestionsText
    {
        get => _selectedItemQualitySuggestionsText;
        private set => SetProperty(ref _selectedItemQualitySuggestionsText, value);
    }

    public string SelectedItemWeakWarningText
    {
        get => _selectedItemWeakWarningText;
        private set => SetProperty(ref _selectedItemWeakWarningText, value);
    }

    public string SelectedItemExplainabilitySummary
    {
        get => _selectedItemExplainabilitySummary;
        private set => SetProperty(ref _selectedItemExplainabilitySummary, value);
    }

    /// <summary>
    /// Without a selected item the plain header is shown; otherwise the count comes from the item's
    /// quality result, and it is 0 when the AI result or quality result is missing.
    /// </summary>
    public string SelectedItemQualityIssuesHeader => SelectedItem == null
        ? L("AiAttributionWindow_Quality_Issues_Header")
        : LF(
            "AiAttributionWindow_Quality_Issues_Header_WithCount",
            SelectedItem.AiResult?.QualityResult?.Issues.Count ?? 0);

    public string SelectedItemQualitySuggestionsHeader => SelectedItem == null
        ? L("AiAttributionWindow_Quality_Suggestions_Header")
        : LF(
            "AiAttributionWindow_Quality_Suggestions_Header_WithCount",
            SelectedItem.AiResult?.QualityResult?.Suggestions.Count ?? 0);

    /// <summary>
    /// Computed from the explainability collection's current count on each read.
    /// </summary>
    public string SelectedItemExplainabilityHeader => LF(
        "AiAttributionWindow_Explainability_Header_WithCount",
        SelectedItemExplainabilityItems.Count);

    public string ModerationQueueSummaryText
    {
        get => _moderationQueueSummaryText;
        private set => SetProperty(ref _moderationQueueSummaryText, value);
    }

    public string ModerationKeyboardHintText
    {
        get => _moderationKeyboardHintText;
        private set => SetProperty(ref _moderationKeyboardHintText, value);
    }

    public IBrush SelectedItemQualityBadgeBrush
    {
        get => _selectedItemQualityBadgeBrush;
        private set => SetProperty(ref _selectedItemQualityBadgeBrush, value);
    }

    public string SelectedValidationBadgeText
    {
        get => _selectedValidationBadgeText;
        private set => SetProperty(ref _selectedValidationBadgeText, value);
    }

    public string SelectedValidationSummary
    {
        get => _selectedValidationSummary;
        private set => SetProperty(ref _selectedValidationSummary, value);
    }
}
