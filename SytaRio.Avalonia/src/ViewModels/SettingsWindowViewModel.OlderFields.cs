/*
 * Holds bindable state for licensing, local AI, and the analysis, upscale and astro package
 * sections of the settings view model. The CommunityToolkit source generator turns each
 * underscore-prefixed field into a public property whose setter raises change notifications, so
 * views bind to those generated properties rather than to these fields.
 */
using System;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Services;
using SytaRio.AI.Registry;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using SytaRio.App.Avalonia.Services.Licensing;
using SytaRio.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace SytaRio.App.Avalonia.ViewModels;

/// <summary>
/// Settings window ViewModel.
/// </summary>
public partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] private string _licenseActionStatus;
    /// <summary>
    /// Setting IsLicensingBusy also raises PropertyChanged for CanUseLicenseNetwork, so bindings on
    /// that dependent property refresh whenever the busy flag flips instead of keeping a stale
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseLicenseNetwork))]
    private bool _isLicensingBusy;
    [ObservableProperty] private bool _isLocalAiBusy;
    [ObservableProperty] private string _localAiStatus;
    [ObservableProperty] private string _hardwareSummary;
    [ObservableProperty] private string _recommendationExplanation;
    [ObservableProperty] private string _serverStatus;
    [ObservableProperty] private bool _serverRunning;
    [ObservableProperty] private string _componentsSummary;
    [ObservableProperty] private string _activePackDisplay;
    /// <summary>
    /// Generated setters compare with the default equality comparer and raise notifications only
    /// when the selected option actually changes.
    /// </summary>
    [ObservableProperty] private SytaRio.Core.Models.LocalAiRuntimeOption _selectedRuntime;
    [ObservableProperty] private SytaRio.Core.Models.LocalAiModelPackOption _selectedPack;
    [ObservableProperty] private bool _platformSupported;
    [ObservableProperty] private string _unsupportedReason;
    [ObservableProperty] private string _runtimeVersionSummary;
    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private bool _rollbackAvailable;
    /// <summary>
    /// Each package group has a busy flag, an installed flag, status text, validation text and an
    /// install path; only the analysis group adds a feature-state string.
    /// </summary>
    [ObservableProperty] private bool _isAnalysisPackageBusy;
    [ObservableProperty] private bool _isAnalysisPackageInstalled;
    [ObservableProperty] private string _analysisPackageStatus;
    [ObservableProperty] private string _analysisFeatureState;
    [ObservableProperty] private string _analysisPackageValidation;
    [ObservableProperty] private string _analysisPackageInstallPath;
    /// <summary>
    /// Upscale package fields follow the same five-field pattern as the analysis group.
    /// </summary>
    [ObservableProperty] private bool _isUpscalePackageBusy;
    [ObservableProperty] private bool _isUpscalePackageInstalled;
    [ObservableProperty] private string _upscalePackageStatus;
    [ObservableProperty] private string _upscalePackageValidation;
    [ObservableProperty] private string _upscalePackageInstallPath;
    /// <summary>
    /// Astro package fields repeat that pattern once more.
    /// </summary>
    [ObservableProperty] private bool _isAstroPackageBusy;
    [ObservableProperty] private bool _isAstroPackageInstalled;
    [ObservableProperty] private string _astroPackageStatus;
    [ObservableProperty] private string _astroPackageValidation;
    [ObservableProperty] private string _astroPackageInstallPath;
}
