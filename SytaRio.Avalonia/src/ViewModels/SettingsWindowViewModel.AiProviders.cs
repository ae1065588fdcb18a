/*
 * Backs the AI provider part of the settings window: it fetches model lists, runs connection
 * tests, shows OpenRouter usage and quota text and model details, and moves package-state events
 * onto the UI thread. Every network call snapshots the form fields and a counter before awaiting,
 * then compares them on resume, so a reply from an older request is dropped instead of overwriting
 * newer state. The OpenAI path uses openAiSettingsGeneration plus separate fetch and test
 * counters, which InvalidateOpenAiSettings bumps. The OpenRouter path uses providerUsageGeneration
 * plus a key and base-URL check in IsCurrentOpenRouterRequest. Busy flags feed the CanExecute
 * predicates, so each flag change is followed by NotifyCanExecuteChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.ViewModels
{
    public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Bumps all three OpenAI counters, so any fetch or test still awaiting a reply finds a
        /// mismatch on resume and discards its result. Its finally block also skips resetting the
        /// busy flag, which is why the flags are cleared here. With invalidateCompatibility the
        /// cached list, selection and fetch time are dropped too. Otherwise, if a fetch was
        /// running, its "fetching" text is replaced because that fetch will never report.
        /// </summary>
        private void InvalidateOpenAiSettings(bool invalidateCompatibility = false)
        {
            // Read before IsFetchingOpenAiModels is cleared below; otherwise the else-if branch
            // could never see that a fetch was running.
            bool wasFetching = IsFetchingOpenAiModels;
            openAiSettingsGeneration++;
            openAiFetchRequest++;
            openAiTestRequest++;
            IsFetchingOpenAiModels = false;
            IsTestingOpenAiConnection = false;
            OpenAiConnectionStatus = string.Empty;
            if (invalidateCompatibility)
            {
                openAiSelectedModelId = null;
                SelectedOpenAiModel = null;
                OpenAiModels.Clear();
                openAiModelsFetchedAtUtc = null;
                OnPropertyChanged(nameof(HasOpenAiModels));
                OpenAiModelStatus = Localizer.Tr(string.IsNullOrWhiteSpace(OpenAiApiKey)
                    ? "SettingsWindow_OpenAi_EnterKey"
                    : "SettingsWindow_OpenAi_FetchPrompt");
            }
            else if (wasFetching)
            {
                OpenAiModelStatus = Localizer.Tr("SettingsWindow_OpenAi_FetchPrompt");
            }

            // Both CanExecute predicates read the flags and key just changed, so the buttons must
            // re-evaluate.
            FetchOpenAiModelsCommand.NotifyCanExecuteChanged();
            TestOpenAiConnectionCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(OpenAiModelValidationMessage));
        }

        /// <summary>
        /// Snapshot of the form as an OpenAiSettings object: blank text becomes null, and the
        /// timeout goes through ParseIntClamped with bounds 5 and 300 and the loaded timeout as
        /// fallback. SelectedModelId comes from the backing field rather than SelectedOpenAiModel,
        /// so an id with no matching list entry is still kept. ToList copies the observable
        /// collection into a new list.
        /// </summary>
        private OpenAiSettings BuildOpenAiSettingsFromFields()
        {
            return new OpenAiSettings
            {
                ApiKey = NullIfBlank(OpenAiApiKey),
                SelectedModelId = openAiSelectedModelId,
                ManualModelId = NullIfBlank(OpenAiManualModelId),
                TimeoutSeconds = ParseIntClamped(OpenAiTimeoutSeconds, 5, 300, loadedAiSettings.OpenAi.TimeoutSeconds),
                Organization = NullIfBlank(OpenAiOrganization),
                Project = NullIfBlank(OpenAiProject),
                CachedModels = OpenAiModels.ToList(),
                ModelsFetchedAtUtc = openAiModelsFetchedAtUtc
            };
        }

        private bool CanFetchOpenAiModels()
        {
            return !disposed && IsOpenAiSelected && openAiService != null && !IsFetchingOpenAiModels && !string.IsNullOrWhiteSpace(OpenAiApiKey);
        }

        /// <summary>
        /// Besides the fetch-like checks, the model id resolved from a fresh snapshot must pass
        /// OpenAiAttributionModelCatalog.IsSupported. The form is rebuilt each time the predicate
        /// is evaluated.
        /// </summary>
        private bool CanTestOpenAiConnection()
        {
            return !disposed
                && IsOpenAiSelected
                && openAiService != null
                && !IsTestingOpenAiConnection
                && !string.IsNullOrWhiteSpace(OpenAiApiKey)
                && SytaRio.Services.OpenAiAttributionModelCatalog.IsSupported(BuildOpenAiSettingsFromFields().ResolveModelId());
        }

        [RelayCommand(CanExecute = nameof(CanFetchOpenAiModels))]
        private async Task FetchOpenAiModelsAsync()
        {
            // The guard repeats because InitializeOpenAiModels calls this method directly, and
            // state can change between a CanExecute check and the call.
            if (!CanFetchOpenAiModels())
            {
                return;
            }

            // Example: the fetch counter is 3 and this call takes 4; if InvalidateOpenAiSettings
            // raises it to 5 mid-await, 4 != 5 and the reply is dropped.
            int generation = openAiSettingsGeneration;
            int request = ++openAiFetchRequest;
            // Taken before the await, so the reselection below uses the id that was current when
            // the request was sent.
            OpenAiSettings settings = BuildOpenAiSettingsFromFields();
            IsFetchingOpenAiModels = true;
            FetchOpenAiModelsCommand.NotifyCanExecuteChanged();
            OpenAiModelStatus = Localizer.Tr("SettingsWindow_OpenAi_Fetching");
            try
            {
                // ConfigureAwait(true) resumes on the captured context, which is needed because
                // the code after it changes the bound collection and properties.
                IReadOnlyList<AiModelCatalogEntry> models = await openAiService!.FetchModelsAsync(settings, CancellationToken.None).ConfigureAwait(true);
                // Results are dropped if the window is disposed, OpenAI is no longer selected, the
                // settings were invalidated, or a newer fetch superseded this one.
                if (disposed || !IsOpenAiSelected || generation != openAiSettingsGeneration || request != openAiFetchRequest)
                {
                    return;
                }
                OpenAiModels.Clear();
                // Only entries accepted by OpenAiAttributionModelCatalog.Filter are listed, so the
                // loaded count reported below is the filtered count.
                foreach (AiModelCatalogEntry model in SytaRio.Services.OpenAiAttributionModelCatalog.Filter(models))
                {
                    OpenAiModels.Add(model);
                }

                openAiModelsFetchedAtUtc = DateTime.UtcNow;
                // Reselects by exact ordinal id match; an id not in the filtered list leaves
                // SelectedOpenAiModel null.
                SelectedOpenAiModel = OpenAiModels.FirstOrDefault(model => string.Equals(model.ModelId, settings.SelectedModelId, StringComparison.Ordinal));
                // Restores the snapshot id only when the field is null at this point, so a saved
                // choice survives a null selection and any non-null value is left alone.
                if (openAiSelectedModelId is null)
                {
                    openAiSelectedModelId = settings.SelectedModelId;
                }

                OnPropertyChanged(nameof(HasOpenAiModels));
                OnPropertyChanged(nameof(OpenAiModelValidationMessage));
                TestOpenAiConnectionCommand.NotifyCanExecuteChanged();
                OpenAiModelStatus = Localizer.TrFormat("SettingsWindow_OpenAi_ModelsLoadedFormat", OpenAiModels.Count);
            }
            catch (Exception ex)
            {
                // Error text is shown only for a still-current request, mapped through
                // AiAttributionMessageText.For.
                if (!disposed && IsOpenAiSelected && generation == openAiSettingsGeneration && request == openAiFetchRequest)
                {
                    OpenAiModelStatus = SytaRio.App.Avalonia.Converters.AiAttributionMessageText.For(ex.Message);
                }
            }
            finally
            {
                // Only the request that still owns the counter clears the busy flag; a superseded
                // one leaves it to whoever bumped the counter.
                if (request == openAiFetchRequest)
                {
                    IsFetchingOpenAiModels = false;
                    FetchOpenAiModelsCommand.NotifyCanExecuteChanged();
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanTestOpenAiConnection))]
        private async Task TestOpenAiConnectionAsync()
        {
            if (!CanTestOpenAiConnection())
            {
                return;
            }

            // Same staleness scheme as the fetch, but with openAiTestRequest, so tests and fetches
            // never cancel each other.
            int generation = openAiSettingsGeneration;
            int request = ++openAiTestRequest;
            OpenAiSettings settings = BuildOpenAiSettingsFromFields();
            IsTestingOpenAiConnection = true;
            TestOpenAiConnectionCommand.NotifyCanExecuteChanged();
            OpenAiConnectionStatus = Localizer.Tr("SettingsWindow_Common_TestingConnection");
            try
            {
                LlmTestResult result = await openAiService!.TestConnectionAsync(settings, CancellationToken.None).ConfigureAwait(true);
                if (!disposed && IsOpenAiSelected && generation == openAiSettingsGeneration && request == openAiTestRequest)
                {
                    OpenAiConnectionStatus = FormatConnectionTestStatus(result);
                }
            }
            catch (Exception ex)
            {
                if (!disposed && IsOpenAiSelected && generation == openAiSettingsGeneration && request == openAiTestRequest)
                {
                    OpenAiConnectionStatus = SytaRio.App.Avalonia.Converters.AiAttributionMessageText.For(ex.Message);
                }
            }
            finally
            {
                if (request == openAiTestRequest)
                {
                    IsTestingOpenAiConnection = false;
                    TestOpenAiConnectionCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Loads saved settings into the view: the cached models pass through the same filter, and
        /// the fetch time and selection are restored. The id field is assigned after
        /// SelectedOpenAiModel, so it ends up equal to the saved id whatever that assignment did. A
        /// background fetch then starts if allowed; its task is discarded because the fetch handles
        /// its own errors and staleness.
        /// </summary>
        private void InitializeOpenAiModels(OpenAiSettings settings)
        {
            OpenAiModels.Clear();
            foreach (AiModelCatalogEntry model in SytaRio.Services.OpenAiAttributionModelCatalog.Filter(settings.CachedModels))
            {
                OpenAiModels.Add(model);
            }

            openAiModelsFetchedAtUtc = settings.ModelsFetchedAtUtc;
            SelectedOpenAiModel = OpenAiModels.FirstOrDefault(model => string.Equals(model.ModelId, settings.SelectedModelId, StringComparison.Ordinal));
            openAiSelectedModelId = settings.SelectedModelId;
            OnPropertyChanged(nameof(HasOpenAiModels));
            OnPropertyChanged(nameof(OpenAiModelValidationMessage));
            OpenAiModelStatus = Localizer.Tr(string.IsNullOrWhiteSpace(OpenAiApiKey)
                ? "SettingsWindow_OpenAi_EnterKey"
                : "SettingsWindow_OpenAi_FetchPrompt");
            TestOpenAiConnectionCommand.NotifyCanExecuteChanged();
            if (CanFetchOpenAiModels())
            {
                _ = FetchOpenAiModelsAsync();
            }
        }

        /// <summary>
        /// Bumping providerUsageGeneration makes every in-flight OpenRouter test, quota lookup and
        /// fetch fail IsCurrentOpenRouterRequest when it resumes. Quota text is cleared only when
        /// OpenRouter is not the selected provider.
        /// </summary>
        private void RefreshProviderUsagePresentation()
        {
            providerUsageGeneration++;
            OnPropertyChanged(nameof(IsDirectOpenAiSelected));
            OnPropertyChanged(nameof(ExternalProviderUsageStatus));
            if (!IsOpenRouterSelected)
            {
                OpenRouterQuotaStatus = string.Empty;
            }

            FetchOpenRouterModelsCommand.NotifyCanExecuteChanged();
            TestOpenRouterConnectionCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// A request is current only if the window is not disposed, the generation is unchanged,
        /// OpenRouter is selected, and the form's key and base URL still equal the values sent,
        /// compared ordinally. Model ids are not compared here; the quota refresh checks the vision
        /// model separately.
        /// </summary>
        private bool IsCurrentOpenRouterRequest(int generation, OpenRouterAiSettings requested)
        {
            if (disposed || generation != providerUsageGeneration || !IsOpenRouterSelected)
            {
                return false;
            }

            OpenRouterAiSettings current = BuildAiSettingsFromFields().OpenRouter;
            return string.Equals(current.ApiKey, requested.ApiKey, StringComparison.Ordinal)
                && string.Equals(current.BaseUrl, requested.BaseUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// These handlers may be raised off the UI thread, so the update is posted. CurrentState is
        /// read inside the lambda, so the state current when the post runs is applied, not the
        /// state when the event fired.
        /// </summary>
        private void OnUpscalePackageStateChanged(object? sender, EventArgs e)
        {
            if (upscalePackageService is null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() => ApplyUpscalePackageState(upscalePackageService.CurrentState));
        }

        private void OnAstroPackageStateChanged(object? sender, EventArgs e)
        {
            if (astroPackageService is null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() => ApplyAstroPackageState(astroPackageService.CurrentState));
        }

        private void OnAnalysisPackageStateChanged(object? sender, EventArgs e)
        {
            if (imageAnalysisPackageService is null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() => ApplyAnalysisPackageState(imageAnalysisPackageService.CurrentState));
        }

        /// <summary>
        /// True only when the key has been validated by a successful fetch and the selected model
        /// id equals "openrouter/free", ignoring case.
        /// </summary>
        public bool IsOpenRouterTextOverrideActive => IsOpenRouterKeyValid && string.Equals(SelectedOpenRouterModel?.ModelId, "openrouter/free", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Recomputed on every read, so callers must raise its change notification after changing
        /// the selection or the list.
        /// </summary>
        public string OpenRouterModelDetails => BuildOpenRouterModelDetails();

        /// <summary>
        /// Without a selection this returns the placeholder when no models are loaded, or a prompt
        /// to pick one. Otherwise it always emits id, free-tier, structured-output and vision
        /// lines, then optional lines. The parts are joined with Environment.NewLine.
        /// </summary>
        private string BuildOpenRouterModelDetails()
        {
            static string TrF(string key, object arg) => Localizer.TrFormat(key, arg);
            AiModelCatalogEntry? vm = SelectedOpenRouterModel;
            if (vm is null)
            {
                return OpenRouterModels.Count == 0
                    ? Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_Placeholder")
                    : Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_SelectModel");
            }

            var lines = new List<string>
            {
                TrF("SettingsWindow_OpenRouter_ModelDetails_ModelId", vm.ModelId),
                vm.IsFree
                    ? Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_FreeTierYes")
                    : Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_FreeTierNo"),
                vm.SupportsStructuredOutputs
                    ? Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_StructuredOutputsYes")
                    : Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_StructuredOutputsNo"),
                vm.IsVisionCapable
                    ? Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_VisionCapableYes")
                    : Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_VisionCapableNo")
            };
            string? manualOverride = NullIfBlank(OpenRouterManualModelId);
            // The override line appears only when the manual id differs from the selected id,
            // ignoring case.
            if (manualOverride is not null && !string.Equals(manualOverride, vm.ModelId, StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_VisionOverride", manualOverride));
            }
            if (vm.ContextLength is { } ctx)
            {
                lines.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_ContextLength", ctx));
            }
            if (vm.InputModalities.Count > 0)
            {
                lines.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_Input", string.Join(", ", vm.InputModalities)));
            }
            if (vm.OutputModalities.Count > 0)
            {
                lines.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_Output", string.Join(", ", vm.OutputModalities)));
            }
            if (vm.SupportedParameters.Count > 0)
            {
                lines.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_Parameters", string.Join(", ", vm.SupportedParameters)));
            }

            // Example: prompt and completion prices set on a paid model give one line with the two
            // parts joined by "; ". A free model with any price field shows the free-pricing text
            // instead, and with no price fields there is no pricing line at all.
            var pricing = new List<string>();
            if (!string.IsNullOrWhiteSpace(vm.PromptPricing))
            {
                pricing.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_PricingPrompt", vm.PromptPricing));
            }
            if (!string.IsNullOrWhiteSpace(vm.CompletionPricing))
            {
                pricing.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_PricingCompletion", vm.CompletionPricing));
            }
            if (!string.IsNullOrWhiteSpace(vm.RequestPricing))
            {
                pricing.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_PricingRequest", vm.RequestPricing));
            }
            if (!string.IsNullOrWhiteSpace(vm.ImagePricing))
            {
                pricing.Add(TrF("SettingsWindow_OpenRouter_ModelDetails_PricingImage", vm.ImagePricing));
            }
            if (pricing.Count > 0)
            {
                lines.Add(vm.IsFree
                    ? Localizer.Tr("SettingsWindow_OpenRouter_ModelDetails_PricingFree")
                    : TrF("SettingsWindow_OpenRouter_ModelDetails_Pricing", string.Join("; ", pricing)));
            }

            if (!string.IsNullOrWhiteSpace(vm.Description))
            {
                lines.Add(vm.Description.Trim());
            }

            return string.Join(Environment.NewLine, lines);
        }
        private bool CanTestOpenRouterConnection()
        {
            return !disposed && IsOpenRouterSelected && openRouterAiService is not null && !IsTestingOpenRouterConnection && !string.IsNullOrWhiteSpace(OpenRouterApiKey);
        }

        [RelayCommand(CanExecute = nameof(CanTestOpenRouterConnection))]
        private async Task TestOpenRouterConnectionAsync()
        {
            if (openRouterAiService is null || !IsOpenRouterSelected || disposed)
            {
                return;
            }

            // Generation and settings are captured before the await, because
            // IsCurrentOpenRouterRequest compares against them when the call resumes.
            int generation = providerUsageGeneration;
            OpenRouterAiSettings settings = BuildAiSettingsFromFields().OpenRouter;
            IsTestingOpenRouterConnection = true;
            TestOpenRouterConnectionCommand.NotifyCanExecuteChanged();
            OpenRouterQuotaStatus = Localizer.Tr("SettingsWindow_OpenRouter_Status_TestingConnection");
            try
            {
                LlmTestResult result = await openRouterAiService.TestConnectionAsync(settings, CancellationToken.None).ConfigureAwait(true);
                if (!IsCurrentOpenRouterRequest(generation, settings))
                {
                    return;
                }
                // The test result becomes the first line of a forced quota refresh, so the status
                // shows both. That refresh is awaited, so the busy flag stays set during the quota
                // lookup.
                string statusPrefix = FormatConnectionTestStatus(result);
                await RefreshOpenRouterQuotaStatusAsync(forceRefresh: true, prefix: statusPrefix).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The message is shown only for a current request, but every failure is logged.
                if (IsCurrentOpenRouterRequest(generation, settings))
                {
                    OpenRouterQuotaStatus = ex.Message;
                }
                Serilog.Log.Warning(ex, "OpenRouter connection test failed.");
            }
            finally
            {
                // No per-request counter exists on this path, so the flag is cleared whenever the
                // test finishes.
                IsTestingOpenRouterConnection = false;
                TestOpenRouterConnectionCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Without a usage service or an API key, only a non-empty prefix is shown; with no prefix
        /// the existing status text stays. Otherwise usage is looked up for the resolved vision
        /// model, and errors are shown as the prefix and the message on separate lines.
        /// </summary>
        private async Task RefreshOpenRouterQuotaStatusAsync(bool forceRefresh, string? prefix = null)
        {
            if (!IsOpenRouterSelected || disposed)
            {
                return;
            }

            int generation = providerUsageGeneration;
            OpenRouterAiSettings settings = BuildAiSettingsFromFields().OpenRouter;
            if (openRouterUsageService is null)
            {
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    OpenRouterQuotaStatus = prefix;
                }
                return;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(settings.ApiKey))
                {
                    if (!string.IsNullOrWhiteSpace(prefix))
                    {
                        OpenRouterQuotaStatus = prefix;
                    }
                    return;
                }

                string visionModelId = settings.ResolveVisionModelId();
                OpenRouterUsageInfo usageInfo = await openRouterUsageService.GetUsageInfoAsync(settings, visionModelId, forceRefresh, CancellationToken.None).ConfigureAwait(true);
                // The reply is also dropped if the resolved vision model changed during the await,
                // since the usage figures were fetched for the old model.
                if (!IsCurrentOpenRouterRequest(generation, settings) || !string.Equals(visionModelId, BuildAiSettingsFromFields().OpenRouter.ResolveVisionModelId(), StringComparison.Ordinal))
                {
                    return;
                }
                OpenRouterQuotaStatus = BuildOpenRouterQuotaStatusText(usageInfo, prefix);
            }
            catch (Exception ex)
            {
                if (IsCurrentOpenRouterRequest(generation, settings))
                {
                    OpenRouterQuotaStatus = string.IsNullOrWhiteSpace(prefix)
                        ? ex.Message
                        : prefix + Environment.NewLine + ex.Message;
                }
            }
        }

        /// <summary>
        /// Duration is whole milliseconds with "F0" rounding, e.g. 1234.6 ms gives "1235 ms".
        /// Failures use the failed template, successes with reply text add the trimmed reply, and
        /// other successes use the plain template.
        /// </summary>
        private static string FormatConnectionTestStatus(LlmTestResult result)
        {
            string duration = $"{result.Duration.TotalMilliseconds:F0} ms";
            if (!result.IsSuccess)
            {
                return Localizer.TrFormat("SettingsWindow_Common_ConnectionTest_FailedWithDuration", result.Message, duration);
            }

            if (!string.IsNullOrWhiteSpace(result.ResponseText))
            {
                return Localizer.TrFormat("SettingsWindow_Common_ConnectionTest_SuccessWithResponse", result.Message, duration, result.ResponseText.Trim());
            }

            return Localizer.TrFormat("SettingsWindow_Common_ConnectionTest_SuccessWithDuration", result.Message, duration);
        }

        /// <summary>
        /// The trimmed prefix comes first. If the key is not configured, the status message or
        /// fallback text is the only other line and the method returns early, so that message is
        /// not added twice.
        /// </summary>
        private static string BuildOpenRouterQuotaStatusText(OpenRouterUsageInfo usageInfo, string? prefix)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                lines.Add(prefix.Trim());
            }

            if (!usageInfo.IsConfigured)
            {
                lines.Add(usageInfo.StatusMessage ?? Localizer.Tr("SettingsWindow_OpenRouter_Quota_ApiKeyNotConfigured"));
                return string.Join(Environment.NewLine, lines);
            }

            if (usageInfo.IsFreeModel)
            {
                // The nullable tier flag maps three ways: true gives free, false gives paid, and
                // null gives unknown.
                lines.Add(usageInfo.IsFreeTierAccount == true
                    ? Localizer.Tr("SettingsWindow_OpenRouter_Quota_Tier_Free")
                    : usageInfo.IsFreeTierAccount == false
                        ? Localizer.Tr("SettingsWindow_OpenRouter_Quota_Tier_Paid")
        : Localizer.Tr("SettingsWindow_OpenRouter_Quota_Tier_Unknown"));
                // The daily limit is shown only if known: a limit of 50 appends "/50", and no
                // limit appends nothing.
                lines.Add(Localizer.TrFormat(
         "SettingsWindow_OpenRouter_Quota_LocalUsage",
                    usageInfo.LocalTrackedFreeRequestsLastMinute,
                    usageInfo.EstimatedFreeRequestsPerMinuteLimit,
                    usageInfo.LocalTrackedFreeRequestsToday,
                    usageInfo.EstimatedFreeRequestsPerDayLimit.HasValue ? $"/{usageInfo.EstimatedFreeRequestsPerDayLimit.Value}" : string.Empty));
                if (usageInfo.EstimatedRemainingFreeRequestsToday.HasValue)
                {
                    lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Quota_RemainingToday", usageInfo.EstimatedRemainingFreeRequestsToday.Value));
                }
            }
            else
            {
                // Paid figures use two decimals in the invariant culture, with the unknown text
                // when a value is null. The refresh time is converted to local time and uses the
                // current culture's "G" format.
                lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_CurrentBalance", usageInfo.CurrentBalance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? Localizer.Tr("SettingsWindow_Common_Unknown")));
                lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_MinimumBalance", usageInfo.MinimumBalanceThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
                lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_TotalCredits", usageInfo.TotalCredits?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? Localizer.Tr("SettingsWindow_Common_Unknown")));
                lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_TotalUsage", usageInfo.TotalUsage?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? Localizer.Tr("SettingsWindow_Common_Unknown")));
                lines.Add(Localizer.TrFormat("SettingsWindow_OpenRouter_Paid_LastRefresh", usageInfo.LastRefreshUtc.ToLocalTime().ToString("G", System.Globalization.CultureInfo.CurrentCulture)));
            }

            if (!string.IsNullOrWhiteSpace(usageInfo.StatusMessage))
            {
                lines.Add(usageInfo.StatusMessage);
            }

            return string.Join(Environment.NewLine, lines);
        }

        private bool CanFetchOpenRouterModels()
        {
            return !disposed && IsOpenRouterSelected && openRouterModelService is not null && !IsFetchingOpenRouterModels && !string.IsNullOrWhiteSpace(OpenRouterApiKey);
        }

        [RelayCommand(CanExecute = nameof(CanFetchOpenRouterModels))]
        private async Task FetchOpenRouterModelsAsync()
        {
            if (disposed || !IsOpenRouterSelected || openRouterModelService is null || string.IsNullOrWhiteSpace(OpenRouterApiKey))
            {
                return;
            }

            // The probe snapshot is what IsCurrentOpenRouterRequest compares against after the
            // await.
            int generation = providerUsageGeneration;
            OpenRouterAiSettings probe = BuildAiSettingsFromFields().OpenRouter;
            IsFetchingOpenRouterModels = true;
            FetchOpenRouterModelsCommand.NotifyCanExecuteChanged();
            OpenRouterModelStatus = Localizer.Tr("SettingsWindow_Ai_OpenRouter_Fetching");

            try
            {
                IReadOnlyList<AiModelCatalogEntry> entries = await openRouterModelService.FetchModelsAsync(probe, CancellationToken.None).ConfigureAwait(true);
                if (!IsCurrentOpenRouterRequest(generation, probe))
                {
                    return;
                }
                RebuildOpenRouterModelCollections(entries);
                // A successful fetch marks the key valid, which IsOpenRouterTextOverrideActive
                // depends on.
                IsOpenRouterKeyValid = true;
                // Preference order: the model matching OpenRouterModelId ignoring case, then the
                // first vision-capable model that is not a router alias, then the first model, or
                // null for an empty list.
                AiModelCatalogEntry? preferredAttribution = OpenRouterModels.FirstOrDefault(m => string.Equals(m.ModelId, OpenRouterModelId, StringComparison.OrdinalIgnoreCase))
                 ?? OpenRouterModels.FirstOrDefault(m => m.IsVisionCapable && !m.IsRouterAlias)
                 ?? OpenRouterModels.FirstOrDefault();
                SelectedOpenRouterModel = preferredAttribution;
                PreselectOpenRouterTextModel();
                OpenRouterModelStatus = Localizer.TrFormat("SettingsWindow_Ai_OpenRouter_ModelsLoadedFormat", OpenRouterModels.Count);
                // OpenRouterModelDetails is computed, so its change is raised by hand after the
                // selection is set.
                OnPropertyChanged(nameof(OpenRouterModelDetails));

                // Not awaited, so the model status appears at once; the refresh catches its own
                // errors and checks currency itself.
                _ = RefreshOpenRouterQuotaStatusAsync(forceRefresh: true);
            }
            catch (Exception ex)
            {
                // A stale failure is ignored entirely and not even logged, so it cannot clear a
                // newer list.
                if (!IsCurrentOpenRouterRequest(generation, probe))
                {
                    return;
                }
                // A current failure clears both lists and selections and marks the key invalid,
                // which also turns off the text override.
                OpenRouterModels.Clear();
                OpenRouterTextModels.Clear();
                SelectedOpenRouterModel = null;
                SelectedOpenRouterTextModel = null;
                IsOpenRouterKeyValid = false;
                OpenRouterModelStatus = Localizer.TrFormat("SettingsWindow_Ai_OpenRouter_FetchFailedFormat", ex.Message);
                Serilog.Log.Warning(ex, "Failed to fetch OpenRouter models.");
            }
            finally
            {
                // Cleared whether or not the request is still current.
                IsFetchingOpenRouterModels = false;
                FetchOpenRouterModelsCommand.NotifyCanExecuteChanged();
            }
        }

    }
}
