/*
 * Drives two settings cards: upscale acceleration and geo package management. Loading the upscale
 * card rebuilds the accelerator and NVIDIA device lists, then restores the stored selection while
 * a flag makes PersistUpscaleAccelerationSettings return early, so restoring does not write back.
 * Persisting reloads the stored record and saves a copy with only the acceleration fields
 * replaced. Geo install and remove set a busy flag that the Can* properties read, report status
 * text, and then reload package info so the cards match the service's state. Static helpers format
 * byte sizes and normalize theme, language and logging strings to fixed sets.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Models;
using SytaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Loads background-upscale acceleration settings into the Upscaling card:
    /// the accelerator and GPU device lists, then the persisted selection.
    /// Only NVIDIA adapters from the shared machine probe are listed as device
    /// candidates; when the probe fails or finds no such GPU, the accelerator list
    /// still shows Auto/GPU/CPU so detection never blocks configuration.
    /// </summary>
    public async Task LoadUpscaleAccelerationAsync(CancellationToken ct = default)
    {
        if (upscaleService is null || upscaleSettingsStore is null)
            return;

        // Assigning the selections below may lead to a persist call; this flag makes that call
        // return early. The finally clears it even when detection, loading or cancellation throws.
        suppressUpscaleAccelerationPersist = true;
        try
        {
            // The list is rebuilt on each load with Auto first, which the accelerator fallback
            // below relies on.
            UpscaleAcceleratorOptions = [
                new(OnnxAccelerationPreference.Auto,
                    Localization.Localizer.Tr("SettingsWindow_Ai_UpscaleAccel_Auto")),
                new(OnnxAccelerationPreference.Gpu,
                    Localization.Localizer.Tr("SettingsWindow_Ai_UpscaleAccel_Gpu")),
                new(OnnxAccelerationPreference.Cpu,
                    Localization.Localizer.Tr("SettingsWindow_Ai_UpscaleAccel_Cpu"))];

            var gpuOptions = new ObservableCollection<UpscaleGpuOption>();
            if (systemMachineContextService is not null)
            {
                try
                {
                    var machine = await systemMachineContextService.EnsureInitializedAsync(ct).ConfigureAwait(true);
                    // The ordinal counts only the filtered NVIDIA adapters, so indexes are
                    // positions in that filtered list; with adapters [Intel, NVIDIA A, NVIDIA B],
                    // A gets 0 and B gets 1.
                    int ordinal = 0;
                    foreach (var gpu in machine.Runtime.Gpus
                        // Only NVIDIA adapters are offered in this device list.
                        .Where(static g => string.Equals(g.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)))
                    {
                        gpuOptions.Add(new UpscaleGpuOption(ordinal, gpu.Name));
                        ordinal++;
                    }
                }
                catch (Exception ex)
                {
                    // Any detection failure, including cancellation of ct, is logged and
                    // swallowed; the device list stays empty and loading goes on.
                    Serilog.Log.Warning(ex, "Failed to detect GPUs for the upscale acceleration device list.");
                }
            }
            UpscaleGpuOptions = gpuOptions;
            // Raised here so bindings re-read it once the device list has been replaced.
            OnPropertyChanged(nameof(HasMultipleUpscaleGpuOptions));

            var settings = await upscaleSettingsStore.LoadAsync(ct).ConfigureAwait(true);
            // A stored accelerator that matches no option falls back to the first entry, Auto.
            SelectedUpscaleAccelerator =
                UpscaleAcceleratorOptions.FirstOrDefault(o => o.Preference == settings.Accelerator)
                ?? UpscaleAcceleratorOptions[0];
            // A stored index missing from the list (stored 1 with only one NVIDIA GPU found)
            // selects the first device; with an empty list the selection becomes null.
            SelectedUpscaleGpu =
                UpscaleGpuOptions.FirstOrDefault(o => o.Index == settings.PreferredGpuIndex)
                ?? UpscaleGpuOptions.FirstOrDefault();
        }
        finally
        {
            suppressUpscaleAccelerationPersist = false;
        }
    }

    /// <summary>Persists the current upscale acceleration selection: the accelerator
    /// choice and the selected device index (0 when no device is selected).</summary>
    private void PersistUpscaleAccelerationSettings()
    {
        if (suppressUpscaleAccelerationPersist || upscaleSettingsStore is null)
            return;

        // Clears the last test result, which described the selection as it was before.
        UpscaleAccelerationTestStatus = string.Empty;
        var preference = SelectedUpscaleAccelerator?.Preference ?? OnnxAccelerationPreference.Auto;
        // Device 0 is also saved when no device is selected, so an empty device list persists as
        // index 0.
        var deviceIndex = SelectedUpscaleGpu?.Index ?? 0;
        // The task is discarded; the async method catches and logs its own exceptions.
        _ = PersistUpscaleAccelerationSettingsAsync(preference, deviceIndex);
    }

    private async Task PersistUpscaleAccelerationSettingsAsync(
        OnnxAccelerationPreference preference, int deviceIndex)
    {
        if (upscaleSettingsStore is null)
            return;

        try
        {
            // Reloading and saving a `with` copy keeps the record's other fields as stored and
            // replaces only the two acceleration fields.
            var current = await upscaleSettingsStore.LoadAsync().ConfigureAwait(true);
            await upscaleSettingsStore.SaveAsync(current with
            {
                Accelerator = preference,
                PreferredGpuIndex = deviceIndex
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to save the upscale acceleration preference.");
        }
    }

    /// <summary>Tests the selected accelerator and device with the upscale service,
    /// reporting the execution provider that ran and the elapsed time, or the failure
    /// reason.</summary>
    [RelayCommand]
    private async Task TestUpscaleAccelerationAsync()
    {
        // A second request while a test is running is ignored.
        if (upscaleService is null || IsTestingUpscaleAcceleration)
            return;

        // Uses the same fallbacks as persisting, Auto and device 0, so the test matches what would
        // be saved.
        var request = new OnnxDeviceRequest
        {
            Preference = SelectedUpscaleAccelerator?.Preference ?? OnnxAccelerationPreference.Auto,
            DeviceIndex = SelectedUpscaleGpu?.Index ?? 0
        };
        try
        {
            IsTestingUpscaleAcceleration = true;
            UpscaleAccelerationTestStatus =
                Localization.Localizer.Tr("SettingsWindow_Ai_UpscaleAccel_Testing");
            var result = await upscaleService.TestAccelerationAsync(request).ConfigureAwait(true);
            // A null provider or error message shows as "?"; ElapsedMs is cast to int for the
            // format.
            UpscaleAccelerationTestStatus = result.Success
                ? Localization.Localizer.TrFormat(
                    "SettingsWindow_Ai_UpscaleAccel_TestSucceededFormat",
                    result.ExecutionProvider ?? "?", (int)result.ElapsedMs)
                : Localization.Localizer.TrFormat(
                    "SettingsWindow_Ai_UpscaleAccel_TestFailedFormat",
                    result.ErrorMessage ?? "?");
        }
        catch (Exception ex)
        {
            // Any exception from the service, cancellation included, is shown through the same
            // failure format using its message.
            UpscaleAccelerationTestStatus = Localization.Localizer.TrFormat(
                "SettingsWindow_Ai_UpscaleAccel_TestFailedFormat", ex.Message);
        }
        finally
        {
            // Reset in finally so a failed test does not leave the test command blocked.
            IsTestingUpscaleAcceleration = false;
        }
    }

    /// <summary>
    /// The geo section depends only on whether the service was supplied.
    /// </summary>
    public bool HasGeoPackageManagement => geoPackageService is not null;

    public bool CanInstallLiteGeo => !IsGeoPackageBusy && geoPackageService is not null;

    /// <summary>
    /// Removal also needs the package installed and valid, since ApplyGeoPackageInfo sets the
    /// installed flag from Installed &amp;&amp; Valid; an incomplete install can be reinstalled but
    /// not removed here.
    /// </summary>
    public bool CanRemoveLiteGeo => !IsGeoPackageBusy && geoPackageService is not null && IsLiteGeoInstalled;

    public bool CanInstallExtendedGeo => !IsGeoPackageBusy && geoPackageService is not null;

    public bool CanRemoveExtendedGeo => !IsGeoPackageBusy && geoPackageService is not null && IsExtendedGeoInstalled;

    /// <summary>
    /// The Can* properties are computed and raise no notification themselves; this raises all four
    /// together.
    /// </summary>
    private void NotifyGeoCommandsChanged()
    {
        OnPropertyChanged(nameof(CanInstallLiteGeo));
        OnPropertyChanged(nameof(CanRemoveLiteGeo));
        OnPropertyChanged(nameof(CanInstallExtendedGeo));
        OnPropertyChanged(nameof(CanRemoveExtendedGeo));
    }

    public async Task LoadGeoPackagesAsync(CancellationToken ct = default)
    {
        if (geoPackageService is null)
            return;

        try
        {
            var packages = await geoPackageService.GetPackagesAsync(ct).ConfigureAwait(true);
            // When a type is absent from the result, its card keeps its previous values.
            var lite = packages.FirstOrDefault(info => info.PackageType == GeoPackageType.Lite);
            var extended = packages.FirstOrDefault(info => info.PackageType == GeoPackageType.Extended);

            if (lite is not null)
            {
                // The setter delegates let one routine fill either the Lite or the Extended set of
                // properties.
                ApplyGeoPackageInfo(
                    lite,
                    value => LiteGeoStatusText = value,
                    value => LiteGeoSizeText = value,
                    value => LiteGeoPathText = value,
                    value => LiteGeoInstallLabel = value,
                    value => IsLiteGeoInstalled = value);
            }

            if (extended is not null)
            {
                ApplyGeoPackageInfo(
                    extended,
                    value => ExtendedGeoStatusText = value,
                    value => ExtendedGeoSizeText = value,
                    value => ExtendedGeoPathText = value,
                    value => ExtendedGeoInstallLabel = value,
                    value => IsExtendedGeoInstalled = value);
            }

            GeoRuntimeModeText = GetGeoRuntimeModeLabel(geoPackageService.CurrentRuntimeMode);
            HasGeoRuntimeWarning = geoPackageService.RestartRequired;
            GeoRuntimeWarningText = geoPackageService.RestartRequired
                ? Localization.Localizer.Tr("SettingsWindowVm_Geo_RestartRequired")
                : Localization.Localizer.Tr("SettingsWindowVm_Geo_AutoDetected");

            // While an install or removal is running, its progress message is not overwritten by
            // the Ready text.
            if (!IsGeoPackageBusy)
                GeoPackageStatus = Localization.Localizer.Tr("SettingsWindowVm_Ready");
        }
        catch (Exception ex)
        {
            // On failure the raw exception message is shown and both package cards keep their
            // previous values.
            GeoPackageStatus = ex.Message;
            GeoRuntimeModeText = Localization.Localizer.Tr("SettingsWindowVm_Unavailable");
            GeoRuntimeWarningText = Localization.Localizer.Tr("SettingsWindowVm_GeoReadFailed");
            HasGeoRuntimeWarning = true;
        }
    }

    public async Task InstallGeoPackageAsync(
        GeoPackageType packageType,
        IProgress<GeoPackageInstallProgress>? progress,
        CancellationToken ct)
    {
        if (geoPackageService is null)
            return;

        var displayName = GetGeoPackageShortName(packageType);
        try
        {
            // Set inside try so the finally clears it on every outcome.
            IsGeoPackageBusy = true;
            GeoPackageStatus = Localization.Localizer.TrFormat("SettingsWindowVm_Geo_InstallingFormat", displayName);
            await geoPackageService.InstallPackageAsync(packageType, progress, ct).ConfigureAwait(true);
            GeoPackageStatus = Localization.Localizer.TrFormat("SettingsWindowVm_Geo_InstalledFormat", displayName);
        }
        catch (OperationCanceledException)
        {
            GeoPackageStatus = Localization.Localizer.TrFormat("SettingsWindowVm_Geo_InstallCancelledFormat", displayName);
        }
        catch (Exception ex)
        {
            GeoPackageStatus = ex.Message;
        }
        finally
        {
            IsGeoPackageBusy = false;
        }

        // Runs after busy is cleared, so a successful reload replaces the installed message with
        // the Ready text. CancellationToken.None lets the reload run even after the caller's token
        // was cancelled.
        await LoadGeoPackagesAsync(CancellationToken.None).ConfigureAwait(true);
    }

    public async Task RemoveGeoPackageAsync(GeoPackageType packageType)
    {
        if (geoPackageService is null)
            return;

        var displayName = GetGeoPackageShortName(packageType);
        try
        {
            IsGeoPackageBusy = true;
            GeoPackageStatus = Localization.Localizer.TrFormat("SettingsWindowVm_Geo_RemovingFormat", displayName);
            // No token is passed, so removal cannot be cancelled from here.
            await geoPackageService.RemovePackageAsync(packageType).ConfigureAwait(true);
            GeoPackageStatus = Localization.Localizer.TrFormat("SettingsWindowVm_Geo_RemovedFormat", displayName);
        }
        catch (Exception ex)
        {
            GeoPackageStatus = ex.Message;
        }
        finally
        {
            IsGeoPackageBusy = false;
        }

        await LoadGeoPackagesAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private static void ApplyGeoPackageInfo(
        GeoPackageInfo info,
        Action<string> setStatus,
        Action<string> setSize,
        Action<string> setPath,
        Action<string> setInstallLabel,
        Action<bool> setInstalled)
    {
        // Three states: not installed, installed and valid, installed but incomplete.
        setStatus(info.Installed
            ? info.Valid
                ? Localization.Localizer.Tr("SettingsWindowVm_Geo_InstalledValid")
                : Localization.Localizer.Tr("SettingsWindowVm_Geo_InstalledIncomplete")
            : Localization.Localizer.Tr("SettingsWindowVm_NotInstalled"));
        // A missing size shows the not-installed text even when Installed is true.
        setSize(info.DbSizeBytes is { } bytes
            ? FormatStorageSize(bytes)
            : Localization.Localizer.Tr("SettingsWindowVm_NotInstalled"));
        setPath(info.DbPath);
        // Any existing install, valid or not, offers reinstall rather than install.
        setInstallLabel(info.Installed
            ? Localization.Localizer.Tr("SettingsWindowVm_Geo_Reinstall")
            : Localization.Localizer.Tr("SettingsWindowVm_Geo_Install"));
        setInstalled(info.Installed && info.Valid);
    }

    private static string GetGeoRuntimeModeLabel(GeoRuntimeMode mode) => mode switch
    {
        GeoRuntimeMode.Lite => Localization.Localizer.Tr("SettingsWindowVm_Geo_RuntimeLite"),
        GeoRuntimeMode.Extended => Localization.Localizer.Tr("SettingsWindowVm_Geo_RuntimeExtended"),
        _ => Localization.Localizer.Tr("SettingsWindowVm_Unavailable")
    };

    /// <summary>
    /// Every value other than Extended is named Lite.
    /// </summary>
    private static string GetGeoPackageShortName(GeoPackageType type) =>
        type == GeoPackageType.Extended ? nameof(GeoPackageType.Extended) : nameof(GeoPackageType.Lite);

    private static string FormatStorageSize(long bytes)
    {
        // Below one kibibyte the exact count is shown, e.g. 500 gives "500 B".
        if (bytes < 1024)
            return $"{bytes} B";

        string[] units = ["KB", "MB", "GB", "TB"];
        double size = bytes / 1024.0;
        int unit = 0;
        // Divides by 1024 until under 1024 or at TB; 5,368,709,120 bytes goes 5,242,880 KB, 5,120
        // MB, 5 GB and gives "5.0 GB". Larger values stay in TB, e.g. "2048.0 TB".
        while (size >= 1024.0 && unit < units.Length - 1)
        {
            size /= 1024.0;
            unit++;
        }

        // F1 rounds, so 1,048,535 bytes (1023.96 KB) prints as "1024.0 KB"; invariant culture
        // keeps the dot as decimal separator.
        return $"{size.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} {units[unit]}";
    }

    /// <summary>
    /// Anything other than "light" in any case, null included, becomes "dark".
    /// </summary>
    private static string NormalizeTheme(string? value)
        => string.Equals(value, "light", StringComparison.OrdinalIgnoreCase)
            ? "light"
            : "dark";

    /// <summary>
    /// Anything other than "ru" in any case, null included, becomes "en".
    /// </summary>
    private static string NormalizeUiLanguage(string? value)
        => string.Equals(value, "ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";

    /// <summary>
    /// Trims and lowercases first, so " Debug " gives "debug"; null or unknown text gives "info".
    /// </summary>
    private static string NormalizeLoggingVerbosity(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "process" => "process",
            "debug" => "debug",
            _ => "info"
        };

    /// <summary>
    /// Parses through the normalizer so the enum always agrees with the normalized string; unknown
    /// input maps to Information.
    /// </summary>
    private static AppLoggingVerbosity ParseLoggingVerbosity(string? value)
        => NormalizeLoggingVerbosity(value) switch
        {
            "process" => AppLoggingVerbosity.Process,
            "debug" => AppLoggingVerbosity.Debug,
            _ => AppLoggingVerbosity.Information
        };
}
