/*
 * Responds to changes in the generated observable settings properties through the partial
 * On…Changed hooks, which CommunityToolkit.Mvvm calls after a property's value changes. Each hook
 * passes the change to a shared helper. Upscale choices are persisted, OpenAI fields invalidate
 * the OpenAI settings, provider endpoints refresh the usage display, and busy or installed flags
 * make the matching command group re-check whether it can run. Provider switches and OpenRouter
 * key edits also raise notifications for dependent properties and reset state that came from the
 * key.
 */
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    partial void OnSelectedUpscaleAcceleratorChanged(UpscaleAcceleratorOption? value) => PersistUpscaleAccelerationSettings();

    partial void OnSelectedUpscaleGpuChanged(UpscaleGpuOption? value) => PersistUpscaleAccelerationSettings();

    /// <summary>
    /// The key, organization and project hooks pass invalidateCompatibility as true. The model,
    /// timeout and provider hooks pass false.
    /// </summary>
    partial void OnOpenAiApiKeyChanged(string value) => InvalidateOpenAiSettings(invalidateCompatibility: true);

    partial void OnOpenAiManualModelIdChanged(string value) => InvalidateOpenAiSettings(invalidateCompatibility: false);

    partial void OnOpenAiTimeoutSecondsChanged(string value) => InvalidateOpenAiSettings(invalidateCompatibility: false);

    partial void OnOpenAiOrganizationChanged(string value) => InvalidateOpenAiSettings(invalidateCompatibility: true);

    partial void OnOpenAiProjectChanged(string value) => InvalidateOpenAiSettings(invalidateCompatibility: true);

    partial void OnSelectedOpenAiModelChanged(AiModelCatalogEntry? value)
    {
        // A null selection, such as when the list is cleared, leaves the remembered model id
        // unchanged.
        if (value is not null)
            openAiSelectedModelId = value.ModelId;
        InvalidateOpenAiSettings(invalidateCompatibility: false);
    }

    partial void OnSelectedOpenRouterModelChanged(AiModelCatalogEntry? value)
    {
        // Unlike the OpenAI hook, this only copies the id and invalidates nothing. A null
        // selection keeps the current OpenRouterModelId.
        if (value is not null)
            OpenRouterModelId = value.ModelId;
    }

    partial void OnSelectedAiProviderChanged(string value)
    {
        // These four provider flags depend on SelectedAiProvider, so bindings are told to re-read
        // all of them after a switch.
        OnPropertyChanged(nameof(IsManagedLocalSelected));
        OnPropertyChanged(nameof(IsOpenRouterSelected));
        OnPropertyChanged(nameof(IsExternalSelected));
        OnPropertyChanged(nameof(IsOpenAiSelected));
        InvalidateOpenAiSettings(invalidateCompatibility: false);
        RefreshProviderUsagePresentation();
    }

    partial void OnOpenRouterApiKeyChanged(string value)
    {
        providerUsageGeneration++;
        // Any key edit discards the earlier validation, the fetched model list, the selection and
        // the quota text, so nothing from the old key stays on screen.
        IsOpenRouterKeyValid = false;
        OpenRouterModels.Clear();
        // Setting this to null runs OnSelectedOpenRouterModelChanged, which ignores null, so
        // OpenRouterModelId survives the reset.
        SelectedOpenRouterModel = null;
        // A blank or whitespace key shows the enter-key prompt. Any other key shows the fetch
        // prompt.
        OpenRouterModelStatus = string.IsNullOrWhiteSpace(value)
            ? Localizer.Tr("SettingsWindow_Ai_OpenRouter_EnterKey")
            : Localizer.Tr("SettingsWindow_Ai_OpenRouter_FetchPrompt");
        OpenRouterQuotaStatus = string.Empty;
        // Both commands re-evaluate CanExecute against the reset key state.
        FetchOpenRouterModelsCommand.NotifyCanExecuteChanged();
        TestOpenRouterConnectionCommand.NotifyCanExecuteChanged();
    }

    partial void OnOpenRouterBaseUrlChanged(string value) => RefreshProviderUsagePresentation();

    partial void OnExternalEndpointKindChanged(string value) => RefreshProviderUsagePresentation();

    partial void OnExternalBaseUrlChanged(string value) => RefreshProviderUsagePresentation();

    partial void OnIsLocalAiBusyChanged(bool value) => NotifyLocalAiCommandsChanged();

    partial void OnServerRunningChanged(bool value) => NotifyLocalAiCommandsChanged();

    partial void OnSelectedRuntimeChanged(LocalAiRuntimeOption? value)
    {
        // SelectedRuntimeId follows SelectedRuntime, so its binding is refreshed together with the
        // local AI commands.
        OnPropertyChanged(nameof(SelectedRuntimeId));
        NotifyLocalAiCommandsChanged();
    }

    partial void OnSelectedPackChanged(LocalAiModelPackOption? value)
    {
        OnPropertyChanged(nameof(SelectedPackDetails));
        NotifyLocalAiCommandsChanged();
    }

    partial void OnPlatformSupportedChanged(bool value) => NotifyLocalAiCommandsChanged();

    partial void OnUpdateAvailableChanged(bool value) => NotifyLocalAiCommandsChanged();

    partial void OnRollbackAvailableChanged(bool value) => NotifyLocalAiCommandsChanged();

    /// <summary>
    /// Each package's busy and installed flags go to that package's own command notifier. The geo
    /// group listens to both the lite and the extended install flags.
    /// </summary>
    partial void OnIsAnalysisPackageBusyChanged(bool value) => NotifyAnalysisPackageCommandsChanged();

    partial void OnIsAnalysisPackageInstalledChanged(bool value) => NotifyAnalysisPackageCommandsChanged();

    partial void OnIsUpscalePackageBusyChanged(bool value) => NotifyUpscalePackageCommandsChanged();

    partial void OnIsUpscalePackageInstalledChanged(bool value) => NotifyUpscalePackageCommandsChanged();

    partial void OnIsAstroPackageBusyChanged(bool value) => NotifyAstroPackageCommandsChanged();

    partial void OnIsAstroPackageInstalledChanged(bool value) => NotifyAstroPackageCommandsChanged();

    partial void OnIsGeoPackageBusyChanged(bool value) => NotifyGeoCommandsChanged();

    partial void OnIsLiteGeoInstalledChanged(bool value) => NotifyGeoCommandsChanged();

    partial void OnIsExtendedGeoInstalledChanged(bool value) => NotifyGeoCommandsChanged();
}
