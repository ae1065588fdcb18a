/*
 * Loads and saves the settings window's state through the navigation state service. Stored theme,
 * language, logging, AI provider and attribution settings become editable text and selection
 * fields, and are rebuilt from them on save. LoadAsync fills the fields, rebuilds the OpenRouter
 * model lists from the cached catalog and may start a background refresh. SaveAsync rebuilds the
 * settings objects from the fields, persists them and keeps them as loadedAiSettings and
 * loadedAttributionSettings, which supply every value the window does not edit. The same part also
 * drives the license panel through the licensing service and exposes the enable flags for the
 * local AI management buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Services.Logging;
using LibVLCSharp.Shared;
using ServicesOpenAiAttributionModelCatalog = SytaRio.Services.OpenAiAttributionModelCatalog;

namespace SytaRio.App.Avalonia.ViewModels
{
    public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
    {
        // The whole OpenRouter catalog last loaded or fetched, text-only models included, and
        // when it was fetched; the saved settings keep these as their model cache.
        private IReadOnlyList<AiModelCatalogEntry> openRouterCachedModels = Array.Empty<AiModelCatalogEntry>();
        private DateTime? openRouterModelsFetchedAtUtc;

        private void InitializeOpenRouterModels(OpenRouterAiSettings settings)
        {
            // The quota status reads as not tested only while OpenRouter is the chosen provider;
            // for any other provider it is blanked.
            OpenRouterQuotaStatus = IsOpenRouterSelected ? Localizer.Tr("SettingsWindow_Common_NotTestedYet") : string.Empty;

            RebuildOpenRouterModelCollections(settings.CachedModels);
            // Rebuilding from the cache is no fetch, so the cache keeps its own time.
            openRouterModelsFetchedAtUtc = settings.ModelsFetchedAtUtc;
            // A non-empty cached catalog counts as a working key, so a start with a cache shows
            // models and lets SaveAsync take the picked model without fetching first.
            IsOpenRouterKeyValid = settings.CachedModels.Count > 0;

            // Matching against the saved id ignores case and can also hit the free-router entry at
            // the top; no match leaves the selection null.
            SelectedOpenRouterModel = OpenRouterModels.FirstOrDefault(m =>
                string.Equals(m.ModelId, OpenRouterModelId, StringComparison.OrdinalIgnoreCase));
            // Runs after RebuildOpenRouterModelCollections so the saved override is resolved
            // against the freshly filled text-only list.
            PreselectOpenRouterTextModel();

            // Three outcomes: the loaded text with the cached count (a cache of 42 entries formats
            // 42), a prompt to enter a key when none is set, or a prompt to fetch when a key
            // exists but the cache is empty.
            OpenRouterModelStatus = IsOpenRouterKeyValid
                ? Localizer.TrFormat("SettingsWindow_Ai_OpenRouter_ModelsLoadedFormat", settings.CachedModels.Count)
                : string.IsNullOrWhiteSpace(OpenRouterApiKey)
                    ? Localizer.Tr("SettingsWindow_Ai_OpenRouter_EnterKey")
                    : Localizer.Tr("SettingsWindow_Ai_OpenRouter_FetchPrompt");
            // Raised by hand so the details view re-reads its value after the selection and lists
            // have changed.
            OnPropertyChanged(nameof(OpenRouterModelDetails));

            // Refresh in the background when the OpenRouter provider is selected and a key is
            // present.
            if (IsOpenRouterSelected && openRouterModelService != null && !string.IsNullOrWhiteSpace(OpenRouterApiKey))
            {
                // The task is discarded rather than awaited, so LoadAsync finishes without waiting
                // on the network.
                _ = FetchOpenRouterModelsAsync();
            }
        }

        // Rebuilds the two UI hierarchies — vision-capable + structured-output-capable for
        // attribution, and text-only-capable for the separate text-only override — from the
        // underlying flat catalog. Router aliases only ever appear as their own synthetic entries
        // at the top; never as raw flat catalog rows.
        private void RebuildOpenRouterModelCollections(IEnumerable<AiModelCatalogEntry> source)
        {
            // Materialising once keeps a lazy query from being enumerated separately by both
            // filters and by the stored cache.
            var all = source as IReadOnlyList<AiModelCatalogEntry> ?? source.ToList();
            // This full list, text-only entries included, is what BuildAiSettingsFromFields
            // persists as CachedModels; the synthetic free-router entry is never part of it.
            openRouterCachedModels = all;
            // Marks the rebuild as a fresh fetch; InitializeOpenRouterModels overwrites this with
            // the stored time when rebuilding from cache.
            openRouterModelsFetchedAtUtc = DateTime.UtcNow;

            OpenRouterModels.Clear();
            // A new free-router entry always heads the attribution list, so OpenRouterModels holds
            // at least one item even for an empty catalog.
            OpenRouterModels.Add(BuildFreeRouterEntry());
            foreach (AiModelCatalogEntry m in all.Where(m => !m.IsRouterAlias && m.IsVisionCapable && m.SupportsStructuredOutputs))
            {
                OpenRouterModels.Add(m);
            }

            OpenRouterTextModels.Clear();
            // The text-only list gets no free-router entry, so an empty catalog leaves it empty.
            foreach (AiModelCatalogEntry m in all.Where(m => !m.IsRouterAlias && m.IsTextOnlyStructuredOutputCapable))
            {
                OpenRouterTextModels.Add(m);
            }
        }

        // Restores the text-only-model selection across a catalog refresh: prefer the entry the
        // user just picked, otherwise re-resolve the saved override id against the new catalog.
        private void PreselectOpenRouterTextModel()
        {
            // The user's current pick wins over the saved override; with nothing picked, the saved
            // override id is looked up instead.
            string? wanted = SelectedOpenRouterTextModel?.ModelId ?? loadedAiSettings.OpenRouter.TextOnlyModelIdOverride;
            // A blank id clears the selection, and an id missing from the new catalog also ends as
            // null through FirstOrDefault.
            SelectedOpenRouterTextModel = string.IsNullOrWhiteSpace(wanted)
                ? null
                : OpenRouterTextModels.FirstOrDefault(m =>
                    string.Equals(m.ModelId, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private static AiModelCatalogEntry BuildFreeRouterEntry() => new()
        {
            ModelId = "openrouter/free",
            DisplayName = Localizer.Tr("SettingsWindow_OpenRouter_FreeRouter_DisplayName"),
            Description = Localizer.Tr("SettingsWindow_OpenRouter_FreeRouter_Description")
        };

        /// <summary>
        /// All four flags come from ResolveSelectedProviderKind, which returns exactly one of four
        /// kinds, so exactly one flag is true at any moment.
        /// </summary>
        public bool IsManagedLocalSelected =>
            string.Equals(ResolveSelectedProviderKind(), "managed-local", StringComparison.Ordinal);

        public bool IsOpenRouterSelected =>
            string.Equals(ResolveSelectedProviderKind(), "openrouter", StringComparison.Ordinal);

        public bool IsExternalSelected =>
            string.Equals(ResolveSelectedProviderKind(), "external-endpoint", StringComparison.Ordinal);

        public bool IsOpenAiSelected =>
            ResolveSelectedProviderKind() == "openai";

        public string SharedDataPath { get; }
        public string UserDataPath { get; }

        public async Task LoadAsync(CancellationToken ct = default)
        {
            // Without the navigation state service nothing is read and the fields keep their
            // current values.
            if (navigationStateService is null)
            {
                return;
            }

            // ConfigureAwait(true) resumes on the captured context, so the bound properties set
            // after each await are updated on the UI thread.
            Theme = NormalizeTheme(await navigationStateService.GetThemeAsync(ct).ConfigureAwait(true));
            UiLanguage = NormalizeUiLanguage(await navigationStateService.GetUiLanguageAsync(ct).ConfigureAwait(true));
            LoggingVerbosity = NormalizeLoggingVerbosity(
                (await navigationStateService.GetLoggingVerbosityAsync(ct).ConfigureAwait(true))
                    ?.ToStorageValue());

            // loadedAiSettings must be assigned before the OpenRouter initialisation, because
            // PreselectOpenRouterTextModel reads the saved text-only override from it.
            loadedAiSettings = await navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(true)
                               ?? new AiProviderSettings();
            // Fields are filled first because InitializeOpenRouterModels reads the provider
            // selection, API key and model id that this call sets.
            ApplyAiSettingsToFields(loadedAiSettings);
            InitializeOpenRouterModels(loadedAiSettings.OpenRouter);
            InitializeOpenAiModels(loadedAiSettings.OpenAi);

            loadedAttributionSettings = await navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(true)
                                      ?? new AttributionPromptSettings();
            // The effective values are written as invariant-culture text and parsed back with
            // clamping in BuildAttributionSettingsFromFields.
            AttributionMaxTokens = loadedAttributionSettings.EffectiveMaxTokens.ToString(CultureInfo.InvariantCulture);
            AttributionModelRetries = loadedAttributionSettings.EffectiveModelRetryRequests.ToString(CultureInfo.InvariantCulture);
            AttributionKeywordTopUpRetries = loadedAttributionSettings.EffectiveKeywordTopUpRequests.ToString(CultureInfo.InvariantCulture);

            StatusMessage = Localizer.Tr("SettingsWindowVm_Loaded");
        }

        public async Task<bool> SaveAsync(CancellationToken ct = default)
        {
            // The OpenAI model check runs before the service check, so an unsupported model blocks
            // saving even when nothing would be persisted; it is the only path that returns false.
            if (IsOpenAiSelected && !ServicesOpenAiAttributionModelCatalog.IsSupported(BuildOpenAiSettingsFromFields().ResolveModelId()))
            {
                StatusMessage = string.IsNullOrWhiteSpace(OpenAiModelValidationMessage)
                    ? Localizer.Tr("SettingsWindow_OpenAi_SelectSupportedModel")
                    : OpenAiModelValidationMessage;
                return false;
            }

            // With no service the save counts as successful without writing anything.
            if (navigationStateService is null)
            {
                return true;
            }

            await navigationStateService.SaveThemeAsync(NormalizeTheme(Theme), ct).ConfigureAwait(true);
            await navigationStateService.SaveUiLanguageAsync(NormalizeUiLanguage(UiLanguage), ct).ConfigureAwait(true);
            // Values are normalised or parsed on the way out, so the stored form does not depend
            // on how the fields hold them.
            await navigationStateService.SaveLoggingVerbosityAsync(ParseLoggingVerbosity(LoggingVerbosity), ct).ConfigureAwait(true);

            AiProviderSettings aiSettings = BuildAiSettingsFromFields();
            await navigationStateService.SaveAiProviderSettingsAsync(aiSettings, ct).ConfigureAwait(true);
            // The loaded copy is replaced only after the store call returns, so an exception keeps
            // the previous baseline for later carried-over values.
            loadedAiSettings = aiSettings;
            // The saved proxy settings are handed to the configurator right after being stored,
            // when a configurator is present.
            httpProxyConfigurator?.Apply(aiSettings.Proxy);

            AttributionPromptSettings attribution = BuildAttributionSettingsFromFields();
            await navigationStateService.SaveAttributionPromptSettingsAsync(attribution, ct).ConfigureAwait(true);
            loadedAttributionSettings = attribution;

            StatusMessage = Localizer.Tr("SettingsWindowVm_Saved");
            return true;
        }

        public bool HasLicensing => licensingService is not null;
        public bool IsLicensingConfigured => licensingConfig?.IsUsable == true;
        public string? PurchaseUrl => licensingConfig?.PurchaseUrl;
        public bool CanBuyLicense => !string.IsNullOrWhiteSpace(licensingConfig?.PurchaseUrl);
        /// <summary>
        /// Network actions are disabled while any license command runs, matching the
        /// IsLicensingBusy guards inside those commands.
        /// </summary>
        public bool CanUseLicenseNetwork => IsLicensingConfigured && !IsLicensingBusy;
        public bool HasLicenseDetails => licensingService?.Current is not null;

        private void OnLicensingChanged(object? sender, EventArgs e)
        {
            // Posting defers the refresh to the UI thread, whichever thread raised the event,
            // because the refresh sets bound properties.
            Dispatcher.UIThread.Post(RefreshLicenseDisplay);
        }

        public void RefreshLicenseDisplay()
        {
            if (licensingService is null)
            {
                return;
            }

            // Any state besides Active, Expired and Revoked falls through to the no-license text.
            LicenseStatusText = licensingService.State switch
            {
                LicenseState.Active => Localizer.Tr("SettingsWindow_License_State_Active"),
                LicenseState.Expired => Localizer.Tr("SettingsWindow_License_State_Expired"),
                LicenseState.Revoked => Localizer.Tr("SettingsWindow_License_State_Revoked"),
                _ => Localizer.Tr("SettingsWindow_License_State_None")
            };

            LicenseInfo? info = licensingService.Current;
            LicenseTypeText = info?.Type ?? string.Empty;
            // The expiry text takes ValidUntil first, then the evaluation window end, then the
            // perpetual label; dates are converted to local time and shown in the current
            // culture's short date pattern.
            LicenseValidUntilText = info is null
                ? string.Empty
                : info.ValidUntil is { } valid
                    ? valid.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                    : info.EvalWindowUntil is { } window
                        ? window.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                        : Localizer.Tr("SettingsWindow_License_Perpetual");
            LicenseModulesText = BuildEnabledModulesText();
            OnPropertyChanged(nameof(HasLicenseDetails));
        }

        private string BuildEnabledModulesText()
        {
            if (licensingService is null)
            {
                return string.Empty;
            }

            // Entitlements are checked in a fixed order, so a license with geo and astro lists
            // those two localized names joined by a comma and space; no entitlement gives the
            // localized none label.
            var modules = new List<string>();
            (string Code, string Key)[] checks =
            [
                ("ai.tagging", "SettingsWindow_License_Module_AiTagging"),
                ("ai.analysis", "SettingsWindow_License_Module_AiAnalysis"),
                ("ai.upscale", "SettingsWindow_License_Module_AiUpscale"),
                ("geo", "SettingsWindow_License_Module_Geo"),
                ("astro", "SettingsWindow_License_Module_Astro")
            ];

            foreach ((string code, string key) in checks)
            {
                if (licensingService.IsEntitled(code))
                {
                    modules.Add(Localizer.Tr(key));
                }
            }

            return modules.Count == 0
                ? Localizer.Tr("SettingsWindow_License_Modules_None")
                : string.Join(", ", modules);
        }

        /// <summary>
        /// RelayCommand generates an ActivateLicenseCommand for the view; the busy flag stops a
        /// second activation from starting while one is running.
        /// </summary>
        [RelayCommand]
        private async Task ActivateLicenseAsync()
        {
            if (licensingService is null || IsLicensingBusy)
            {
                return;
            }

            // The key is trimmed, and blank input stops here with a prompt and never reaches the
            // service.
            string? key = NullIfBlank(LicenseKeyInput);
            if (key is null)
            {
                LicenseActionStatus = Localizer.Tr("SettingsWindow_License_KeyRequired");
                return;
            }

            IsLicensingBusy = true;
            LicenseActionStatus = Localizer.Tr("SettingsWindow_License_Activating");
            try
            {
                LicenseAcquireResult result = await licensingService.ActivateWithKeyAsync(key).ConfigureAwait(true);
                LicenseActionStatus = result.Ok
                    ? Localizer.Tr("SettingsWindow_License_ActivateOk")
                    : Localizer.TrFormat("SettingsWindow_License_Failed", DescribeFailure(result));
                // The typed key is cleared only on success, so a failed attempt can be corrected
                // and retried.
                if (result.Ok)
                {
                    LicenseKeyInput = string.Empty;
                }
            }
            finally
            {
                // The finally block clears the busy flag and refreshes the display even when the
                // service throws.
                IsLicensingBusy = false;
                RefreshLicenseDisplay();
            }
        }

        [RelayCommand]
        private async Task StartTrialAsync()
        {
            if (licensingService is null || IsLicensingBusy)
            {
                return;
            }

            IsLicensingBusy = true;
            LicenseActionStatus = Localizer.Tr("SettingsWindow_License_StartingTrial");
            try
            {
                LicenseAcquireResult result = await licensingService
                    .TryAutoTrialAsync(ResolveProductVersion())
                    .ConfigureAwait(true);
                // Statuses issued and renewed report a new trial, any other successful status
                // reports the license as unchanged, and a failure shows its code and message.
                LicenseActionStatus = result is { Ok: true, Status: "issued" or "renewed" }
                    ? Localizer.Tr("SettingsWindow_License_TrialOk")
                    : result is { Ok: true }
                        ? Localizer.Tr("SettingsWindow_License_TrialUnchanged")
                        : Localizer.TrFormat("SettingsWindow_License_Failed", DescribeFailure(result));
            }
            finally
            {
                IsLicensingBusy = false;
                RefreshLicenseDisplay();
            }
        }

        [RelayCommand]
        private async Task RefreshLicenseAsync()
        {
            if (licensingService is null || IsLicensingBusy)
            {
                return;
            }

            IsLicensingBusy = true;
            LicenseActionStatus = Localizer.Tr("SettingsWindow_License_Refreshing");
            try
            {
                // The revocation refresh is awaited before revalidation starts, and the progress
                // text is cleared only when both calls complete.
                await licensingService.RefreshRevocationAsync().ConfigureAwait(true);
                await licensingService.RevalidateAsync().ConfigureAwait(true);
                LicenseActionStatus = string.Empty;
            }
            finally
            {
                IsLicensingBusy = false;
                RefreshLicenseDisplay();
            }
        }

        /// <summary>
        /// Example: code "expired" with message "Key too old" gives "expired: Key too old"; a blank
        /// message gives only the code, or "unknown" when the code is also null.
        /// </summary>
        private static string DescribeFailure(LicenseAcquireResult result) =>
            string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? result.ErrorCode ?? "unknown"
                : $"{result.ErrorCode}: {result.ErrorMessage}";

        private static string ResolveProductVersion()
        {
            // The entry assembly is preferred; the view model's own assembly is used when the
            // runtime reports no entry assembly.
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(SettingsWindowViewModel).Assembly;
            string? informational = assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Metadata after the first '+' is cut off, so "2.1.0+build5" becomes "2.1.0".
                return informational.Split('+', 2)[0];
            }

            Version? version = assembly.GetName().Version;
            return version is null ? "0.0" : $"{version.Major}.{version.Minor}";
        }

        private void ApplyAiSettingsToFields(AiProviderSettings settings)
        {
            // The stored invariant kind is shown as its localized display name, and
            // ResolveSelectedProviderKind maps it back on save.
            SelectedAiProvider = AiBackendKinds.GetDisplayName(settings.ActiveProviderKind);

            OpenAiApiKey = settings.OpenAi.ApiKey ?? string.Empty;
            OpenAiOrganization = settings.OpenAi.Organization ?? string.Empty;
            OpenAiProject = settings.OpenAi.Project ?? string.Empty;
            OpenAiManualModelId = settings.OpenAi.ManualModelId ?? string.Empty;
            OpenAiTimeoutSeconds = settings.OpenAi.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);

            OpenRouterApiKey = settings.OpenRouter.ApiKey ?? string.Empty;
            OpenRouterModelId = settings.OpenRouter.SelectedModelId ?? string.Empty;
            OpenRouterManualModelId = settings.OpenRouter.ManualModelId ?? string.Empty;
            OpenRouterTimeoutSeconds = settings.OpenRouter.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);
            // Two fixed decimals in invariant culture, so a minimum of 1.5 shows as "1.50" and
            // ParseDecimal reads it back unchanged.
            OpenRouterMinimumBalance = settings.OpenRouter.EffectiveMinimumOpenRouterBalance
                .ToString("0.00", CultureInfo.InvariantCulture);
            // A blank stored URL shows the default endpoint, and BuildAiSettingsFromFields applies
            // the same default when the field is left blank.
            OpenRouterBaseUrl = string.IsNullOrWhiteSpace(settings.OpenRouter.BaseUrl)
                ? "https://openrouter.ai/api/v1"
                : settings.OpenRouter.BaseUrl;

            ExternalEndpointKind = ExternalAiEndpointKinds.GetDisplayName(settings.ExternalEndpoint.EndpointKind);
            ExternalBaseUrl = string.IsNullOrWhiteSpace(settings.ExternalEndpoint.BaseUrl)
                ? "http://127.0.0.1:11434"
                : settings.ExternalEndpoint.BaseUrl;
            ExternalApiKey = settings.ExternalEndpoint.ApiKey ?? string.Empty;
            // A manual id wins over the selected one for display; on save the field's text becomes
            // ManualModelId while SelectedModelId is copied from the loaded settings, so a stored
            // selected-only id comes back as a manual id.
            ExternalModelId = settings.ExternalEndpoint.ManualModelId ?? settings.ExternalEndpoint.SelectedModelId ?? string.Empty;

            ProxyEnabled = settings.Proxy.Enabled;
            ProxyAddress = settings.Proxy.Address ?? string.Empty;
            ProxyUsername = settings.Proxy.Username ?? string.Empty;
            ProxyPassword = settings.Proxy.Password ?? string.Empty;
            ProxyBypassOnLocal = settings.Proxy.BypassOnLocal;
        }

        private AiProviderSettings BuildAiSettingsFromFields()
        {
            // Values with no field in this window are copied from loadedAiSettings so a save
            // leaves them untouched; the proxy password is kept exactly as typed, spaces included,
            // while the other proxy texts are trimmed by NullIfBlank.
            AiProviderSettings settings = new()
            {
                ActiveProviderKind = ResolveSelectedProviderKind(),
                Proxy = new HttpProxySettings
                {
                    Enabled = ProxyEnabled,
                    Address = NullIfBlank(ProxyAddress),
                    Username = NullIfBlank(ProxyUsername),
                    Password = string.IsNullOrEmpty(ProxyPassword) ? null : ProxyPassword,
                    BypassOnLocal = ProxyBypassOnLocal
                },
                // Managed-local state is carried over unchanged from the loaded settings.
                ManagedLocal = loadedAiSettings.ManagedLocal,
                OpenAi = BuildOpenAiSettingsFromFields()
            };

            // SelectedModelId follows the window only while the key counts as valid, trying the
            // picked entry, then the typed id, then the stored id; with an invalid key the stored
            // id is kept. The text-only override is stored only while
            // IsOpenRouterTextOverrideActive is true and is null otherwise. Timeout text is
            // clamped to 5 through 300 seconds, so "900" stores 300.
            settings.OpenRouter = new OpenRouterAiSettings
            {
                BaseUrl = string.IsNullOrWhiteSpace(OpenRouterBaseUrl)
                    ? "https://openrouter.ai/api/v1"
                    : OpenRouterBaseUrl.Trim(),
                ApiKey = NullIfBlank(OpenRouterApiKey),
                // The visible list is the attribution scope only. The list fetch/validate flow
                // populates the selected model; the manual field is the explicit override.
                SelectedModelId = IsOpenRouterKeyValid
                    ? SelectedOpenRouterModel?.ModelId ?? NullIfBlank(OpenRouterModelId) ?? loadedAiSettings.OpenRouter.SelectedModelId
                    : loadedAiSettings.OpenRouter.SelectedModelId,
                // Empty selection means "reuse the attribution model".
                TextOnlyModelIdOverride = IsOpenRouterTextOverrideActive
                    ? SelectedOpenRouterTextModel?.ModelId ?? loadedAiSettings.OpenRouter.TextOnlyModelIdOverride
                    : null,
                ManualModelId = NullIfBlank(OpenRouterManualModelId),
                TimeoutSeconds = ParseIntClamped(OpenRouterTimeoutSeconds, 5, 300, loadedAiSettings.OpenRouter.TimeoutSeconds),
                MinimumOpenRouterBalance = ParseDecimal(OpenRouterMinimumBalance, loadedAiSettings.OpenRouter.EffectiveMinimumOpenRouterBalance),
                VisionOnlyModels = loadedAiSettings.OpenRouter.VisionOnlyModels,
                CachedModels = openRouterCachedModels,
                ModelsFetchedAtUtc = openRouterModelsFetchedAtUtc
            };

            // Only kind, URL, key and manual model come from fields; every other external endpoint
            // setting round-trips from loadedAiSettings.
            settings.ExternalEndpoint = new ExternalEndpointAiSettings
            {
                EndpointKind = ResolveExternalEndpointKind(),
                BaseUrl = string.IsNullOrWhiteSpace(ExternalBaseUrl)
                    ? "http://127.0.0.1:11434"
                    : ExternalBaseUrl.Trim(),
                ApiKey = NullIfBlank(ExternalApiKey),
                ManualModelId = NullIfBlank(ExternalModelId),
                SelectedModelId = loadedAiSettings.ExternalEndpoint.SelectedModelId,
                TimeoutSeconds = loadedAiSettings.ExternalEndpoint.TimeoutSeconds,
                Organization = loadedAiSettings.ExternalEndpoint.Organization,
                Project = loadedAiSettings.ExternalEndpoint.Project,
                CachedModels = loadedAiSettings.ExternalEndpoint.CachedModels,
                ModelsFetchedAtUtc = loadedAiSettings.ExternalEndpoint.ModelsFetchedAtUtc
            };

            return settings;
        }

        private string ResolveSelectedProviderKind()
        {
            // The combobox displays localized backend names. The coordinator still consumes the
            // stable invariant kind, so map the selected display value back before saving.
            if (string.Equals(SelectedAiProvider, AiBackendKinds.GetDisplayName("openai"), StringComparison.Ordinal))
            {
                return "openai";
            }

            if (string.Equals(SelectedAiProvider, AiBackendKinds.GetDisplayName("openrouter"), StringComparison.Ordinal))
            {
                return "openrouter";
            }

            if (string.Equals(SelectedAiProvider, AiBackendKinds.GetDisplayName("external-endpoint"), StringComparison.Ordinal))
            {
                return "external-endpoint";
            }

            // Any unmatched value, null included, falls back to managed-local.
            return "managed-local";
        }

        private string ResolveExternalEndpointKind()
        {
            // Only the openai-compatible display name maps to that kind; every other value, blank
            // included, is saved as ollama.
            return string.Equals(
                ExternalEndpointKind,
                ExternalAiEndpointKinds.GetDisplayName("openai-compatible"),
                StringComparison.Ordinal)
                ? "openai-compatible"
                : "ollama";
        }

        private static string? NullIfBlank(string? value)
        {
            // Non-blank text is trimmed, and empty or whitespace-only input becomes null, so
            // optional settings are stored as absent.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private AttributionPromptSettings BuildAttributionSettingsFromFields()
        {
            // Only the three numeric limits are editable here; every other prompt setting comes
            // from loadedAttributionSettings.
            return new AttributionPromptSettings
            {
                KeywordsCount = loadedAttributionSettings.KeywordsCount,
                MaxTokens = ParseIntClamped(AttributionMaxTokens, 128, 8192, loadedAttributionSettings.EffectiveMaxTokens),
                ModelRetryRequests = ParseIntClamped(AttributionModelRetries, 0, 5, loadedAttributionSettings.EffectiveModelRetryRequests),
                KeywordTopUpRequests = ParseIntClamped(AttributionKeywordTopUpRetries, 0, 5, loadedAttributionSettings.EffectiveKeywordTopUpRequests),
                // Direction profile + single-word toggle are round-tripped from the loaded
                // settings.
                SingleWordKeywordsOnly = loadedAttributionSettings.SingleWordKeywordsOnly,
                Language = loadedAttributionSettings.Language,
                AiMode = loadedAttributionSettings.AiMode,
                Style = loadedAttributionSettings.Style,
                Tone = loadedAttributionSettings.Tone,
                RequiredKeywords = loadedAttributionSettings.RequiredKeywords,
                ExcludedKeywords = loadedAttributionSettings.ExcludedKeywords,
                PlaceHint = loadedAttributionSettings.PlaceHint,
                ObjectHint = loadedAttributionSettings.ObjectHint,
                PromptHint = loadedAttributionSettings.PromptHint,
                ContextHint = loadedAttributionSettings.ContextHint,
                ContextHintIsAuthoritative = loadedAttributionSettings.ContextHintIsAuthoritative
            };
        }

        /// <summary>
        /// Parsing trims and uses the invariant culture, and both paths clamp. With 128 to 8192,
        /// "20000" stores 8192, "64" stores 128, and "abc" stores the fallback clamped into the
        /// same range.
        /// </summary>
        private static int ParseIntClamped(string? text, int min, int max, int fallback)
        {
            if (!int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return Math.Clamp(fallback, min, max);
            }

            return Math.Clamp(value, min, max);
        }

        private static decimal ParseDecimal(string? text, decimal fallback)
        {
            // A comma is read as the decimal point, so "2,5" parses as 2.5. Negative or unparsable
            // input returns the fallback unchanged, without clamping.
            if (!decimal.TryParse(
                    text?.Trim().Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal value) || value < 0m)
            {
                return fallback;
            }

            return value;
        }

        public bool HasLocalAiManagement => localAiManagementService is not null;
        public string? SelectedRuntimeId => SelectedRuntime?.RuntimeId;

        /// <summary>
        /// Install, update, start and stop need the management service. Update also needs
        /// PlatformSupported, an available update and a selected runtime. Rollback needs only the
        /// service and RollbackAvailable.
        /// </summary>
        public bool CanInstallAll => !IsLocalAiBusy && localAiManagementService is not null && SelectedRuntime is not null && PlatformSupported;
        public bool CanUpdateRuntime => !IsLocalAiBusy && localAiManagementService is not null && PlatformSupported && UpdateAvailable && SelectedRuntime is not null;
        public bool CanRollbackRuntime => !IsLocalAiBusy && localAiManagementService is not null && RollbackAvailable;
        /// <summary>
        /// Pack flags check only the busy state and the selected pack's install status, so a null
        /// SelectedPack disables them all; install also needs a selected runtime.
        /// </summary>
        public bool CanInstallSelectedPack => !IsLocalAiBusy && SelectedRuntime is not null && SelectedPack is { CanInstall: true };
        public bool CanSetActiveSelectedPack => !IsLocalAiBusy && SelectedPack is { IsInstalled: true, IsActive: false };
        public bool CanRemoveSelectedPack => !IsLocalAiBusy && SelectedPack is { IsInstalled: true };
        public bool CanBenchmarkSelectedPack => !IsLocalAiBusy && SelectedPack is { IsInstalled: true };
        public bool CanResetRecommendation => !IsLocalAiBusy && localAiManagementService is not null;
        public bool CanStartServer => !IsLocalAiBusy && localAiManagementService is not null && !ServerRunning;
        public bool CanStopServer => !IsLocalAiBusy && localAiManagementService is not null && ServerRunning;
    }
}
