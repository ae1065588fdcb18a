/*
 * Manages local AI in the settings window: the runtime and model-pack environment, plus three
 * downloadable model packages (image analysis, upscale and astro). Each async operation follows
 * the same steps: raise a busy flag, call the service, copy the returned snapshot or state into
 * bindable properties, set a status string, and clear the busy flag in finally. Awaits use
 * ConfigureAwait(true), so property setters and collection edits resume on the context that
 * started the call. The Can* properties are computed from busy and installed flags, so their
 * change events fire only when a Notify* method raises them. When a service is null, the methods
 * return early, and only the local-AI load and install paths set a status first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class SettingsWindowViewModel
{
    /// <summary>
    /// Read-only text built fresh on every read from SelectedPack. It has no backing field, so
    /// ApplySnapshot raises its change event explicitly. With no pack selected it is empty.
    /// Otherwise it is one line per present item, in a fixed order, joined with the platform
    /// newline.
    /// </summary>
    public string SelectedPackDetails
    {
        get
        {
            var pack = SelectedPack;
            if (pack is null)
                return string.Empty;

            var lines = new List<string>();

            if (!string.IsNullOrWhiteSpace(pack.Description))
                lines.Add(pack.Description);

            // The "0.#" format keeps at most one decimal and drops a trailing zero, so 7.0 shows
            // as "7" and 2.34 as "2.3". The same format is used for the VRAM and benchmark figures
            // below.
            lines.Add($"~{pack.EstimatedDiskUsageGB:0.#} GB on disk · {pack.EstimatedSpeedClass} speed · {pack.EstimatedMetadataQuality} quality");
            lines.Add($"VRAM: {pack.MinimumVRAM:0.#} GB min / {pack.RecommendedVRAM:0.#} GB recommended");

            if (!string.IsNullOrWhiteSpace(pack.CompatibilityMessage))
                lines.Add(pack.CompatibilityMessage);

            if (!string.IsNullOrWhiteSpace(pack.RecommendationReason))
                lines.Add(pack.RecommendationReason);

            if (!string.IsNullOrWhiteSpace(pack.PlainLanguageTradeoffSummary))
                lines.Add(pack.PlainLanguageTradeoffSummary);

            // Each warning becomes its own line with a warning prefix. An empty Warnings
            // collection adds nothing.
            foreach (var warning in pack.Warnings)
                lines.Add($"⚠ {warning}");

            var benchmark = pack.BenchmarkResults;
            if (benchmark is not null)
                lines.Add($"Benchmark: {benchmark.Summary} ({benchmark.ResponseTimeSeconds:0.#}s)");

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Raises change events for the ten local-AI Can* properties so bound buttons re-evaluate.
    /// ApplySnapshot calls it last, after selections and flags have been updated.
    /// </summary>
    private void NotifyLocalAiCommandsChanged()
    {
        OnPropertyChanged(nameof(CanInstallAll));
        OnPropertyChanged(nameof(CanUpdateRuntime));
        OnPropertyChanged(nameof(CanRollbackRuntime));
        OnPropertyChanged(nameof(CanInstallSelectedPack));
        OnPropertyChanged(nameof(CanSetActiveSelectedPack));
        OnPropertyChanged(nameof(CanRemoveSelectedPack));
        OnPropertyChanged(nameof(CanBenchmarkSelectedPack));
        OnPropertyChanged(nameof(CanResetRecommendation));
        OnPropertyChanged(nameof(CanStartServer));
        OnPropertyChanged(nameof(CanStopServer));
    }

    /// <summary>
    /// Loads the environment snapshot first and then the runtime update status. "Ready" is shown
    /// only if both calls finish. Any exception, including cancellation, lands in the single catch
    /// and is shown through the load-failed format.
    /// </summary>
    public async Task LoadLocalAiAsync(CancellationToken ct = default)
    {
        if (localAiManagementService is null)
        {
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_NotAvailable");
            return;
        }

        try
        {
            IsLocalAiBusy = true;
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_Detecting");
            // Resuming on the captured context matters here because ApplySnapshot next clears and
            // refills the bound option collections and sets selections.
            var snapshot = await localAiManagementService.GetEnvironmentSnapshotAsync(ct).ConfigureAwait(true);
            ApplySnapshot(snapshot);
            await RefreshRuntimeUpdateStatusAsync(ct).ConfigureAwait(true);

            LocalAiStatus = Localizer.Tr("SettingsWindowVm_Ready");
        }
        catch (Exception ex)
        {
            LocalAiStatus = Localizer.TrFormat("SettingsWindowVm_LocalAi_LoadFailedFormat", ex.Message);
        }
        finally
        {
            IsLocalAiBusy = false;
        }
    }

    /// <summary>
    /// Installs managed assets for the selected runtime and optionally one pack. A null packId is
    /// passed straight to the service. On success the snapshot and the update status are both
    /// refreshed, so version and rollback flags reflect the new install.
    /// </summary>
    public async Task InstallManagedAsync(string? packId, IProgress<LocalAiInstallationProgress>? progress, CancellationToken ct)
    {
        // A missing service and a missing runtime selection both produce the same "select runtime"
        // message.
        if (localAiManagementService is null || SelectedRuntimeId is null)
        {
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_SelectRuntime");
            return;
        }

        try
        {
            IsLocalAiBusy = true;
            var snapshot = await localAiManagementService.InstallManagedAssetsAsync(
                SelectedRuntimeId,
                packId,
                progress,
                ct).ConfigureAwait(true);
            ApplySnapshot(snapshot);
            await RefreshRuntimeUpdateStatusAsync(ct).ConfigureAwait(true);
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_InstallComplete");
        }
        catch (OperationCanceledException)
        {
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_InstallCancelled");
            // The refresh runs without the token because ct is already cancelled, and passing it
            // would make the refresh fail at once. The refresh shows whatever the cancelled
            // install left behind. Its own failures are swallowed, so the cancelled message stays.
            await TryRefreshSnapshotAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LocalAiStatus = Localizer.TrFormat("SettingsWindowVm_LocalAi_InstallFailedFormat", ex.Message);
        }
        finally
        {
            IsLocalAiBusy = false;
        }
    }

    /// <summary>
    /// Runs a caller-supplied operation against the service and applies the snapshot it returns,
    /// with busyStatus shown meanwhile. Unlike install and rollback, it does not refresh the
    /// runtime update status, so UpdateAvailable, RollbackAvailable and the version summary keep
    /// their previous values. With no service it returns without changing the status.
    /// </summary>
    public async Task RunLocalAiOperationAsync(Func<ILocalAiManagementService, CancellationToken, Task<LocalAiEnvironmentSnapshot>> operation, string busyStatus, CancellationToken ct = default)
    {
        if (localAiManagementService is null)
            return;
        try
        {
            IsLocalAiBusy = true;
            LocalAiStatus = busyStatus;
            var snapshot = await operation(localAiManagementService, ct).ConfigureAwait(true);
            ApplySnapshot(snapshot);
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_Done");
        }
        catch (OperationCanceledException)
        {
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_OpCancelled");
        }
        catch (Exception ex)
        {
            LocalAiStatus = Localizer.TrFormat("SettingsWindowVm_LocalAi_OpFailedFormat", ex.Message);
        }
        finally
        {
            IsLocalAiBusy = false;
        }
    }

    /// <summary>
    /// Takes no cancellation token. After stopping, it refreshes through TryRefreshSnapshotAsync,
    /// so a refresh failure cannot turn a successful stop into an error. The "stopped" status is
    /// set after the refresh and wins over anything the refresh set.
    /// </summary>
    public async Task StopServerAsync()
    {
        if (localAiManagementService is null)
            return;
        try
        {
            IsLocalAiBusy = true;
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_StoppingServer");
            await localAiManagementService.StopManagedServerAsync().ConfigureAwait(true);
            await TryRefreshSnapshotAsync().ConfigureAwait(true);
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_ServerStopped");
        }
        catch (Exception ex)
        {
            LocalAiStatus = Localizer.TrFormat("SettingsWindowVm_LocalAi_OpFailedFormat", ex.Message);
        }
        finally
        {
            IsLocalAiBusy = false;
        }
    }

    /// <summary>
    /// Refreshes the snapshot and the update status without a token. It is used after cancellation
    /// or stopping, where the main operation's outcome is already decided.
    /// </summary>
    private async Task TryRefreshSnapshotAsync()
    {
        if (localAiManagementService is null)
            return;

        try
        {
            var snapshot = await localAiManagementService.GetEnvironmentSnapshotAsync().ConfigureAwait(true);
            ApplySnapshot(snapshot);
            await RefreshRuntimeUpdateStatusAsync().ConfigureAwait(true);
        }
        catch
        {
            // best-effort refresh only; operation status remains primary.
        }
    }

    /// <summary>
    /// Updating means re-running the managed install with the currently selected pack's id, or null
    /// if none is selected. The status messages are therefore the install ones.
    /// </summary>
    public Task UpdateRuntimeAsync(IProgress<LocalAiInstallationProgress>? progress, CancellationToken ct)
        => InstallManagedAsync(SelectedPack?.PackId, progress, ct);

    /// <summary>
    /// Rolls back the managed runtime and then refreshes the snapshot and the update status.
    /// Cancellation has no dedicated catch here, so it shows through the generic operation-failed
    /// format with the cancellation's message.
    /// </summary>
    public async Task RollbackRuntimeAsync(CancellationToken ct = default)
    {
        if (localAiManagementService is null)
            return;

        try
        {
            IsLocalAiBusy = true;
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_RollingBack");
            var snapshot = await localAiManagementService.RollbackManagedRuntimeAsync(ct).ConfigureAwait(true);
            ApplySnapshot(snapshot);
            await RefreshRuntimeUpdateStatusAsync(ct).ConfigureAwait(true);
            LocalAiStatus = Localizer.Tr("SettingsWindowVm_LocalAi_RollbackComplete");
        }
        catch (Exception ex)
        {
            LocalAiStatus = Localizer.TrFormat("SettingsWindowVm_LocalAi_OpFailedFormat", ex.Message);
        }
        finally
        {
            IsLocalAiBusy = false;
        }
    }

    /// <summary>
    /// Copies the runtime update status into three properties. RollbackAvailable follows only the
    /// llama.cpp component, while UpdateAvailable uses the service's combined flag. If the call
    /// throws, all three keep their previous values.
    /// </summary>
    private async Task RefreshRuntimeUpdateStatusAsync(CancellationToken ct = default)
    {
        if (localAiManagementService is null)
            return;

        try
        {
            var status = await localAiManagementService.GetRuntimeUpdateStatusAsync(ct).ConfigureAwait(true);
            UpdateAvailable = status.AnyUpdateAvailable;
            RollbackAvailable = status.LlamaCpp.CanRollback;
            RuntimeVersionSummary = BuildRuntimeVersionSummary(status);
        }
        catch
        {
            // Runtime version status is best-effort and should not block Local AI management.
        }
    }

    /// <summary>
    /// Builds one entry per installed component and joins them with five spaces. With only ONNX
    /// installed the result is that single entry. With neither installed it is an empty string.
    /// </summary>
    private static string BuildRuntimeVersionSummary(LocalAiRuntimeUpdateStatus status)
    {
        var parts = new List<string>();
        AppendComponentSummary(parts, "llama.cpp", status.LlamaCpp);
        AppendComponentSummary(parts, "ONNX", status.OnnxRuntime);
        return string.Join("     ", parts);
    }

    /// <summary>
    /// Skips components that are not installed. A null installed version is shown as an empty
    /// string. When an update is available, the entry includes both the installed and the current
    /// version through the update format.
    /// </summary>
    private static void AppendComponentSummary(List<string> parts, string label, LocalAiRuntimeComponentUpdate component)
    {
        if (!component.IsInstalled)
            return;

        var installed = component.InstalledVersion ?? string.Empty;
        parts.Add(component.UpdateAvailable
            ? Localizer.TrFormat("SettingsWindowVm_LocalAi_RuntimeVersion_UpdateFormat", label, installed, component.CurrentVersion)
            : Localizer.TrFormat("SettingsWindowVm_LocalAi_RuntimeVersion_CurrentFormat", label, installed));
    }

    /// <summary>
    /// Folds a snapshot into the bindable properties. It then rebuilds both option lists, reselects
    /// the runtime and the pack from the new items, and finally raises the computed-property and
    /// command notifications.
    /// </summary>
    private void ApplySnapshot(LocalAiEnvironmentSnapshot snapshot)
    {
        PlatformSupported = snapshot.PlatformSupported;
        UnsupportedReason = snapshot.UnsupportedReason ?? string.Empty;
        HardwareSummary = snapshot.HardwareSummary;
        RecommendationExplanation = snapshot.RecommendationExplanation;
        ServerRunning = snapshot.ServerRunning;
        // A blank status from the snapshot is replaced with a localized running or stopped text
        // chosen from ServerRunning.
        ServerStatus = string.IsNullOrWhiteSpace(snapshot.ServerStatus)
            ? (snapshot.ServerRunning ? Localizer.Tr("SettingsWindowVm_LocalAi_ServerRunning") : Localizer.Tr("SettingsWindowVm_LocalAi_ServerStopped"))
            : snapshot.ServerStatus;
        ActivePackDisplay = string.IsNullOrWhiteSpace(snapshot.ActivePackDisplayName)
            ? Localizer.Tr("SettingsWindowVm_LocalAi_None")
            : snapshot.ActivePackDisplayName;
        // Each component gets a check or a cross mark, with four spaces between entries.
        ComponentsSummary = $"CLIP {Mark(snapshot.ClipInstalled)}    ONNX {Mark(snapshot.OnnxRuntimeInstalled)}    " +
                            $"Runtime {Mark(snapshot.RuntimeInstalled)}    Model {Mark(snapshot.ModelInstalled)}";

        // The id is captured before the collection is cleared, because the new options are
        // different objects and can only be matched by id. If nothing is selected yet, the
        // snapshot's own selected runtime id is used instead.
        var previousRuntimeId = SelectedRuntime?.RuntimeId ?? snapshot.SelectedRuntimeId;
        RuntimeOptions.Clear();
        foreach (var option in snapshot.RuntimeOptions)
            RuntimeOptions.Add(option);
        // Selection order is: the previous id, then the recommended id, then the first option. Ids
        // compare case-insensitively, so an id differing only in letter case still matches. An
        // empty list leaves SelectedRuntime null.
        SelectedRuntime =
            RuntimeOptions.FirstOrDefault(o => string.Equals(o.RuntimeId, previousRuntimeId, StringComparison.OrdinalIgnoreCase))
            ?? RuntimeOptions.FirstOrDefault(o => string.Equals(o.RuntimeId, snapshot.RecommendedRuntimeId, StringComparison.OrdinalIgnoreCase))
            ?? RuntimeOptions.FirstOrDefault();

        var previousPackId = SelectedPack?.PackId;
        ModelPackOptions.Clear();
        foreach (var option in snapshot.ModelPackOptions)
            ModelPackOptions.Add(option);
        // Selection order is: the previously selected pack, then the active pack, then the
        // recommended pack, then the first. With no packs, SelectedPack becomes null and
        // SelectedPackDetails reads as empty.
        SelectedPack =
            ModelPackOptions.FirstOrDefault(o => string.Equals(o.PackId, previousPackId, StringComparison.OrdinalIgnoreCase))
            ?? ModelPackOptions.FirstOrDefault(o => o.IsActive)
            ?? ModelPackOptions.FirstOrDefault(o => o.IsRecommended)
            ?? ModelPackOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedPackDetails));

        NotifyLocalAiCommandsChanged();
    }

    /// <summary>
    /// Maps an installed flag to a check mark or a cross for ComponentsSummary.
    /// </summary>
    private static string Mark(bool installed) => installed ? "✓" : "✗";

    // ── Image Analysis Models ─────────────────────────────────────────────────

    public bool HasAnalysisPackageManagement
        => imageAnalysisPackageService is not null;

    /// <summary>
    /// IsAnalysisPackageInstalled is true only when the package is installed and valid. So a
    /// package that is installed but missing files enables Install here, while Reinstall and Remove
    /// stay disabled.
    /// </summary>
    public bool CanInstallAnalysisPackage
        => !IsAnalysisPackageBusy && imageAnalysisPackageService is not null && !IsAnalysisPackageInstalled;

    public bool CanReinstallAnalysisPackage
        => !IsAnalysisPackageBusy && imageAnalysisPackageService is not null && IsAnalysisPackageInstalled;

    public bool CanRemoveAnalysisPackage
        => !IsAnalysisPackageBusy && imageAnalysisPackageService is not null && IsAnalysisPackageInstalled;

    /// <summary>
    /// Raises change events for the three analysis-package Can* properties, which depend on the
    /// busy and installed flags.
    /// </summary>
    private void NotifyAnalysisPackageCommandsChanged()
    {
        OnPropertyChanged(nameof(CanInstallAnalysisPackage));
        OnPropertyChanged(nameof(CanReinstallAnalysisPackage));
        OnPropertyChanged(nameof(CanRemoveAnalysisPackage));
    }

    /// <summary>
    /// Reads the package state and applies it. A failure shows a fixed English prefix followed by
    /// the exception message, including when the load is cancelled.
    /// </summary>
    public async Task LoadAnalysisPackageAsync(CancellationToken ct = default)
    {
        if (imageAnalysisPackageService is null)
            return;
        try
        {
            IsAnalysisPackageBusy = true;
            var state = await imageAnalysisPackageService.GetStateAsync(ct).ConfigureAwait(true);
            ApplyAnalysisPackageState(state);
        }
        catch (Exception ex)
        {
            AnalysisPackageStatus = "Unable to check image-analysis models: " + ex.Message;
        }
        finally
        {
            IsAnalysisPackageBusy = false;
        }
    }

    /// <summary>
    /// Installs the analysis package and applies the resulting state. On success, the status set by
    /// ApplyAnalysisPackageState is then replaced with an installed or install-incomplete message,
    /// depending on whether the state is both installed and valid.
    /// </summary>
    public async Task InstallAnalysisPackageAsync(IProgress<ImageAnalysisPackageInstallProgress>? progress, CancellationToken ct)
    {
        if (imageAnalysisPackageService is null)
            return;
        try
        {
            IsAnalysisPackageBusy = true;
            AnalysisPackageStatus = Localizer.Tr("SettingsWindowVm_Analysis_Installing");
            var state = await imageAnalysisPackageService.InstallAsync(progress, ct).ConfigureAwait(true);
            ApplyAnalysisPackageState(state);
            AnalysisPackageStatus = state.IsInstalled && state.IsValid
                ? Localizer.Tr("SettingsWindowVm_Analysis_Installed")
                : Localizer.Tr("SettingsWindowVm_Analysis_InstallIncomplete");
        }
        catch (OperationCanceledException)
        {
            AnalysisPackageStatus = Localizer.Tr("SettingsWindowVm_LocalAi_InstallCancelled");
            // The reload runs without the token because ct is already cancelled. It replaces the
            // cancelled message with the package's current state text.
            await LoadAnalysisPackageAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to install the image-analysis package.");
            // The failed install's own state change reaches this view model through a dispatcher
            // post queued before this catch ran; posting the message behind it keeps it on screen.
            var failure = Localizer.TrFormat("SettingsWindowVm_LocalAi_InstallFailedFormat", ex.Message);
            Dispatcher.UIThread.Post(() => AnalysisPackageStatus = failure);
        }
        finally
        {
            // This runs before the posted failure message is processed, so the busy flag clears
            // first and the message appears afterwards.
            IsAnalysisPackageBusy = false;
        }
    }

    /// <summary>
    /// Removes the package without a cancellation token. The "removed" message overwrites the state
    /// text that ApplyAnalysisPackageState just set.
    /// </summary>
    public async Task RemoveAnalysisPackageAsync()
    {
        if (imageAnalysisPackageService is null)
            return;
        try
        {
            IsAnalysisPackageBusy = true;
            AnalysisPackageStatus = Localizer.Tr("SettingsWindowVm_Analysis_Removing");
            var state = await imageAnalysisPackageService.RemoveAsync().ConfigureAwait(true);
            ApplyAnalysisPackageState(state);
            AnalysisPackageStatus = Localizer.Tr("SettingsWindowVm_Analysis_Removed");
        }
        catch (Exception ex)
        {
            AnalysisPackageStatus = Localizer.TrFormat("SettingsWindowVm_Analysis_RemoveFailedFormat", ex.Message);
        }
        finally
        {
            IsAnalysisPackageBusy = false;
        }
    }

    /// <summary>
    /// Status precedence is installing, then installed-and-valid, then installed-but-invalid, then
    /// not installed. If a state reports both installing and installed, the installing text is
    /// shown.
    /// </summary>
    private void ApplyAnalysisPackageState(ImageAnalysisPackageState state)
    {
        IsAnalysisPackageInstalled = state.IsInstalled && state.IsValid;
        AnalysisPackageStatus = state.IsInstalling
            ? Localizer.Tr("SettingsWindowVm_Analysis_InstallingShort")
            : state.IsInstalled
                ? state.IsValid
                    ? Localizer.Tr("SettingsWindowVm_Analysis_InstalledReady")
                    : Localizer.Tr("SettingsWindowVm_Analysis_InstalledMissing")
                : Localizer.Tr("SettingsWindowVm_Analysis_NotInstalled");
        AnalysisPackageInstallPath = state.InstallPath ?? string.Empty;
        // Validation is empty when the package is not installed. Otherwise it confirms that all
        // models are present, or lists the missing files separated by ", ".
        AnalysisPackageValidation = state.IsInstalled
            ? state.IsValid
                ? Localizer.Tr("SettingsWindowVm_Analysis_AllModelsPresent")
                : Localizer.TrFormat("SettingsWindowVm_Analysis_MissingFilesFormat", string.Join(", ", state.MissingFiles))
            : string.Empty;

        // If the service also implements IVisualAnalysisAvailabilityService, its availability flag
        // decides the feature text even when the package state disagrees. Otherwise availability
        // means installed and valid.
        var featureAvailable = imageAnalysisPackageService is IVisualAnalysisAvailabilityService availability
            ? availability.VisualAnalysisAvailable
            : state.IsInstalled && state.IsValid;
        AnalysisFeatureState = featureAvailable
            ? Localizer.Tr("SettingsWindowVm_Analysis_FeatureAvailable")
            : Localizer.Tr("SettingsWindowVm_Analysis_FeatureUnavailable");
    }

    // ── Upscale Models ───────────────────────────────────────────────────────

    public bool HasUpscalePackageManagement
        => upscalePackageService is not null;

    /// <summary>
    /// Same rule as the analysis package: IsUpscalePackageInstalled requires installed and valid,
    /// so an incomplete package offers Install rather than Reinstall or Remove.
    /// </summary>
    public bool CanInstallUpscalePackage
        => !IsUpscalePackageBusy && upscalePackageService is not null && !IsUpscalePackageInstalled;

    public bool CanReinstallUpscalePackage
        => !IsUpscalePackageBusy && upscalePackageService is not null && IsUpscalePackageInstalled;

    public bool CanRemoveUpscalePackage
        => !IsUpscalePackageBusy && upscalePackageService is not null && IsUpscalePackageInstalled;

    /// <summary>
    /// Raises change events for the three upscale-package Can* properties.
    /// </summary>
    private void NotifyUpscalePackageCommandsChanged()
    {
        OnPropertyChanged(nameof(CanInstallUpscalePackage));
        OnPropertyChanged(nameof(CanReinstallUpscalePackage));
        OnPropertyChanged(nameof(CanRemoveUpscalePackage));
    }

    /// <summary>
    /// A failure, including cancellation, shows the bare exception message as the status.
    /// </summary>
    public async Task LoadUpscalePackageAsync(CancellationToken ct = default)
    {
        if (upscalePackageService is null)
            return;
        try
        {
            IsUpscalePackageBusy = true;
            var state = await upscalePackageService.GetStateAsync(ct).ConfigureAwait(true);
            ApplyUpscalePackageState(state);
        }
        catch (Exception ex)
        {
            UpscalePackageStatus = ex.Message;
        }
        finally
        {
            IsUpscalePackageBusy = false;
        }
    }

    /// <summary>
    /// Unlike the analysis install, success sets no extra message. The status comes only from
    /// ApplyUpscalePackageState. Cancellation reloads the state without the already-cancelled
    /// token.
    /// </summary>
    public async Task InstallUpscalePackageAsync(IProgress<UpscalePackageInstallProgress>? progress, CancellationToken ct)
    {
        if (upscalePackageService is null)
            return;
        try
        {
            IsUpscalePackageBusy = true;
            UpscalePackageStatus = Localizer.Tr("SettingsWindow_Ai_Upscale_Status_Installing");
            var state = await upscalePackageService.InstallAsync(progress, ct).ConfigureAwait(true);
            ApplyUpscalePackageState(state);
        }
        catch (OperationCanceledException)
        {
            UpscalePackageStatus = Localizer.Tr("SettingsWindowVm_LocalAi_InstallCancelled");
            await LoadUpscalePackageAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to install the upscale package.");
            // The failed install's own state change reaches this view model through a dispatcher
            // post queued before this catch ran; posting the message behind it keeps it on screen.
            var failure = Localizer.TrFormat("SettingsWindowVm_LocalAi_InstallFailedFormat", ex.Message);
            Dispatcher.UIThread.Post(() => UpscalePackageStatus = failure);
        }
        finally
        {
            IsUpscalePackageBusy = false;
        }
    }

    /// <summary>
    /// Takes no token and sets no removing message first. The final status comes from the returned
    /// state, or from the raw exception message on failure.
    /// </summary>
    public async Task RemoveUpscalePackageAsync()
    {
        if (upscalePackageService is null)
            return;
        try
        {
            IsUpscalePackageBusy = true;
            var state = await upscalePackageService.RemoveAsync().ConfigureAwait(true);
            ApplyUpscalePackageState(state);
        }
        catch (Exception ex)
        {
            UpscalePackageStatus = ex.Message;
        }
        finally
        {
            IsUpscalePackageBusy = false;
        }
    }

    /// <summary>
    /// Validation text appears only for an installed but invalid package and lists the missing
    /// files. It reuses the analysis missing-files format.
    /// </summary>
    private void ApplyUpscalePackageState(UpscalePackageState state)
    {
        IsUpscalePackageInstalled = state.IsInstalled && state.IsValid;
        UpscalePackageStatus = state.IsInstalling
            ? Localizer.Tr("SettingsWindow_Ai_Upscale_Status_Installing")
            : state.IsInstalled
                ? state.IsValid
                    ? Localizer.Tr("SettingsWindow_Ai_Upscale_Status_Installed")
                    : Localizer.Tr("SettingsWindow_Ai_Upscale_Status_Incomplete")
                : Localizer.Tr("SettingsWindow_Ai_Upscale_Status_NotInstalled");
        UpscalePackageInstallPath = state.InstallPath ?? string.Empty;
        UpscalePackageValidation = state.IsInstalled && !state.IsValid
            ? Localizer.TrFormat("SettingsWindowVm_Analysis_MissingFilesFormat", string.Join(", ", state.MissingFiles))
            : string.Empty;
    }

    // ── Astro Models ──────────────────────────────────────────────────────────

    public bool HasAstroPackageManagement
        => astroPackageService is not null;

    /// <summary>
    /// Same install-and-valid rule as the other packages: an incomplete astro package enables
    /// Install, not Reinstall or Remove.
    /// </summary>
    public bool CanInstallAstroPackage
        => !IsAstroPackageBusy && astroPackageService is not null && !IsAstroPackageInstalled;

    public bool CanReinstallAstroPackage
        => !IsAstroPackageBusy && astroPackageService is not null && IsAstroPackageInstalled;

    public bool CanRemoveAstroPackage
        => !IsAstroPackageBusy && astroPackageService is not null && IsAstroPackageInstalled;

    /// <summary>
    /// Raises change events for the three astro-package Can* properties.
    /// </summary>
    private void NotifyAstroPackageCommandsChanged()
    {
        OnPropertyChanged(nameof(CanInstallAstroPackage));
        OnPropertyChanged(nameof(CanReinstallAstroPackage));
        OnPropertyChanged(nameof(CanRemoveAstroPackage));
    }

    /// <summary>
    /// Reads and applies the astro state. Any failure, including cancellation, shows the raw
    /// exception message.
    /// </summary>
    public async Task LoadAstroPackageAsync(CancellationToken ct = default)
    {
        if (astroPackageService is null)
            return;
        try
        {
            IsAstroPackageBusy = true;
            var state = await astroPackageService.GetStateAsync(ct).ConfigureAwait(true);
            ApplyAstroPackageState(state);
        }
        catch (Exception ex)
        {
            AstroPackageStatus = ex.Message;
        }
        finally
        {
            IsAstroPackageBusy = false;
        }
    }

    /// <summary>
    /// Success status comes only from ApplyAstroPackageState. Cancellation reloads the state
    /// without the already-cancelled token, and other failures are logged and then posted to the UI
    /// thread.
    /// </summary>
    public async Task InstallAstroPackageAsync(IProgress<AstroPackageInstallProgress>? progress, CancellationToken ct)
    {
        if (astroPackageService is null)
            return;
        try
        {
            IsAstroPackageBusy = true;
            AstroPackageStatus = Localizer.Tr("SettingsWindow_Ai_Astro_Status_Installing");
            var state = await astroPackageService.InstallAsync(progress, ct).ConfigureAwait(true);
            ApplyAstroPackageState(state);
        }
        catch (OperationCanceledException)
        {
            AstroPackageStatus = Localizer.Tr("SettingsWindowVm_LocalAi_InstallCancelled");
            await LoadAstroPackageAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to install the astro package.");
            // The failed install's own state change reaches this view model through a dispatcher
            // post queued before this catch ran; posting the message behind it keeps it on screen.
            var failure = Localizer.TrFormat("SettingsWindowVm_LocalAi_InstallFailedFormat", ex.Message);
            Dispatcher.UIThread.Post(() => AstroPackageStatus = failure);
        }
        finally
        {
            IsAstroPackageBusy = false;
        }
    }

    /// <summary>
    /// Takes no token. The status reflects the returned state, or the raw exception message if
    /// removal throws.
    /// </summary>
    public async Task RemoveAstroPackageAsync()
    {
        if (astroPackageService is null)
            return;
        try
        {
            IsAstroPackageBusy = true;
            var state = await astroPackageService.RemoveAsync().ConfigureAwait(true);
            ApplyAstroPackageState(state);
        }
        catch (Exception ex)
        {
            AstroPackageStatus = ex.Message;
        }
        finally
        {
            IsAstroPackageBusy = false;
        }
    }

    /// <summary>
    /// Uses the same precedence as the other packages: installing, then installed-and-valid, then
    /// incomplete, then not installed. Missing files are listed only when the package is installed
    /// but invalid.
    /// </summary>
    private void ApplyAstroPackageState(AstroPackageState state)
    {
        IsAstroPackageInstalled = state.IsInstalled && state.IsValid;
        AstroPackageStatus = state.IsInstalling
            ? Localizer.Tr("SettingsWindow_Ai_Astro_Status_Installing")
            : state.IsInstalled
                ? state.IsValid
                    ? Localizer.Tr("SettingsWindow_Ai_Astro_Status_Installed")
                    : Localizer.Tr("SettingsWindow_Ai_Astro_Status_Incomplete")
                : Localizer.Tr("SettingsWindow_Ai_Astro_Status_NotInstalled");
        AstroPackageInstallPath = state.InstallPath ?? string.Empty;
        AstroPackageValidation = state.IsInstalled && !state.IsValid
            ? Localizer.TrFormat("SettingsWindowVm_Analysis_MissingFilesFormat", string.Join(", ", state.MissingFiles))
            : string.Empty;
    }

    // ── Upscale acceleration ──────────────────────────────────────────────────

    public bool HasUpscaleAccelerationManagement
        => upscaleService is not null && upscaleSettingsStore is not null;

    /// <summary>
    /// True only when two or more GPU options exist. A single option or none hides the choice.
    /// </summary>
    public bool HasMultipleUpscaleGpuOptions
        => UpscaleGpuOptions.Count > 1;

}
