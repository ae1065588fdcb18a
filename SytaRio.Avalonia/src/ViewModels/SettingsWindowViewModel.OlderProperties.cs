/*
 * Holds the settings window's bindable state. The CommunityToolkit generator turns each
 * [ObservableProperty] field into a public property that raises change notifications when set, so
 * the view's bindings update. The fields cover appearance and logging, AI provider choice with
 * OpenRouter and external endpoint settings, attribution limits, proxy options, and license
 * display text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// A change here also raises a notification for IsOpenRouterTextOverrideActive, so bindings to
    /// that derived value refresh along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenRouterTextOverrideActive))]
    private bool isOpenRouterKeyValid;

    [ObservableProperty]
    private bool isFetchingOpenRouterModels;

    [ObservableProperty]
    private string openRouterModelStatus = "";

    [ObservableProperty]
    private bool isTestingOpenRouterConnection;

    [ObservableProperty]
    private string openRouterQuotaStatus = "";

    /// <summary>
    /// String fields without an initializer stay null until assigned, unlike the status and license
    /// texts, which start as empty strings.
    /// </summary>
    [ObservableProperty]
    private string theme;

    [ObservableProperty]
    private string uiLanguage;

    [ObservableProperty]
    private string loggingVerbosity;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private string selectedAiProvider;

    [ObservableProperty]
    private string openRouterApiKey;

    [ObservableProperty]
    private string openRouterModelId;

    [ObservableProperty]
    private string openRouterBaseUrl;

    /// <summary>
    /// A change also notifies OpenRouterModelDetails, so the displayed details follow the manually
    /// entered model id.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenRouterModelDetails))]
    private string openRouterManualModelId;

    [ObservableProperty]
    private string openRouterTimeoutSeconds;

    [ObservableProperty]
    private string openRouterMinimumBalance;

    /// <summary>
    /// Numeric settings are held as text, with string defaults such as "1024" tokens and "0"
    /// retries.
    /// </summary>
    [ObservableProperty]
    private string attributionMaxTokens = "1024";

    [ObservableProperty]
    private string attributionModelRetries = "0";

    [ObservableProperty]
    private string attributionKeywordTopUpRetries = "0";

    [ObservableProperty]
    private string externalEndpointKind;

    [ObservableProperty]
    private string externalBaseUrl;

    [ObservableProperty]
    private string externalApiKey;

    [ObservableProperty]
    private string externalModelId;

    [ObservableProperty]
    private bool proxyEnabled;

    [ObservableProperty]
    private string proxyAddress;

    [ObservableProperty]
    private string proxyUsername;

    [ObservableProperty]
    private string proxyPassword;

    /// <summary>
    /// Local addresses bypass the proxy unless this is cleared.
    /// </summary>
    [ObservableProperty]
    private bool proxyBypassOnLocal = true;

    [ObservableProperty]
    private string licenseStatusText = "";

    [ObservableProperty]
    private string licenseTypeText = "";

    [ObservableProperty]
    private string licenseValidUntilText = "";

    [ObservableProperty]
    private string licenseModulesText = "";

    [ObservableProperty]
    private string licenseKeyInput = "";
}
