/*
 * Manages an upscale model package on disk. It downloads the package's assets into the model
 * registry's root folder, makes sure a managed ONNX runtime is present, removes the assets again,
 * and reports a state snapshot built by checking those files. Validate, install and remove each
 * wait on one semaphore, so only one runs at a time. Each rebuilds the state from the file system
 * and publishes it through SetState, which swaps the snapshot under a lock and raises
 * StateChanged. CurrentState and UpscaleAvailable take only that lock, so they return the last
 * published snapshot without waiting on a running operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class UpscalePackageService : IUpscalePackageService, IUpscaleAvailabilityService, IDisposable
{
    /// <summary>
    /// RequiredAssets decide IsValid and the check after downloading; PackageAssets are what gets
    /// downloaded, listed in the state and deleted.
    /// </summary>
    private static readonly IReadOnlyList<DownloadableAiAsset> RequiredAssets = AiAssetCatalog.UpscaleRequiredCoreAssets;
    private static readonly IReadOnlyList<DownloadableAiAsset> PackageAssets = AiAssetCatalog.UpscalePackageAssets;

    private readonly IModelRegistry _modelRegistry;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly ILogger<UpscalePackageService> _logger;
    /// <summary>
    /// This client sets no timeout of its own, so stopping a long download rests on the
    /// cancellation token handed to the helper.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Single permit: validate, install and remove never touch the package files at the same time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards only _currentState and is never held across an await, so readers are not blocked by a
    /// download.
    /// </summary>
    private readonly object _stateGate = new();
    private bool _disposed;
    private UpscalePackageState _currentState;

    public UpscalePackageService(
        IModelRegistry modelRegistry,
        ILocalAiManagementService localAiManagementService,
        ILogger<UpscalePackageService> logger)
    {
        _modelRegistry = modelRegistry;
        _localAiManagementService = localAiManagementService;
        _logger = logger;
        // Ensures the root folder exists before any path is built from it; the first snapshot is
        // built here without taking the semaphore.
        Directory.CreateDirectory(_modelRegistry.ModelsRootPath);
        _currentState = BuildState(false);
    }

    public event EventHandler? StateChanged;

    public bool UpscaleAvailable
    {
        get
        {
            lock (_stateGate)
            {
                // The runtime check runs on every read, so availability can change without a new
                // snapshot being published.
                return _currentState.IsInstalled &&
                       _currentState.IsValid &&
                       !_currentState.IsInstalling &&
                       _localAiManagementService.IsManagedOnnxRuntimeInstalled();
            }
        }
    }

    public UpscalePackageState CurrentState
    {
        get
        {
            lock (_stateGate)
            {
                return _currentState;
            }
        }
    }

    public async Task<UpscalePackageState> GetStateAsync(CancellationToken ct = default)
    {
        // Always rebuilds from disk instead of returning the cached snapshot, so it waits behind
        // any running install or removal.
        return await ValidateAsync(ct).ConfigureAwait(false);
    }

    public async Task<UpscalePackageState> ValidateAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = BuildState(isInstalling: false);
            SetState(state);
            return state;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<UpscalePackageState> InstallAsync(
        IProgress<UpscalePackageInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // Publishing an installing snapshot first makes UpscaleAvailable false for the whole
            // download.
            SetState(BuildState(isInstalling: true));

            progress?.Report(CreateProgress(UpscalePackageInstallStage.Preparing, 0, 100));
            await EnsurePackageAssetsInstalledAsync(progress, ct).ConfigureAwait(false);
            // The stages use different scales: Preparing reports 0/100 and the runtime stages
            // report 100/100. Downloading counts assets; with 3 assets it reports 0/3, 1/3 and
            // 2/3, then verifying reports 3/3.
            progress?.Report(CreateProgress(UpscalePackageInstallStage.InstallingRuntime, 100, 100));
            await _localAiManagementService.EnsureManagedOnnxRuntimeAsync(ct).ConfigureAwait(false);
            progress?.Report(CreateProgress(UpscalePackageInstallStage.Finalizing, 100, 100));

            var state = BuildState(isInstalling: false);
            SetState(state);
            return state;
        }
        catch
        {
            // Rebuilds from disk, so assets that finished before the failure still show as
            // installed; IsInstalling is cleared before the original exception is rethrown.
            var state = BuildState(isInstalling: false);
            SetState(state);
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<UpscalePackageState> RemoveAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Deletes each file and then removes its entry through the helper; the ONNX runtime is
            // left in place.
            foreach (var asset in PackageAssets)
            {
                TryDeleteFile(AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset));
                await AiAssetInstallationHelpers.RemoveEntryAsync(
                    _modelRegistry.ModelsRootPath,
                    asset.TargetRelativePath,
                    ct).ConfigureAwait(false);
            }

            var state = BuildState(isInstalling: false);
            SetState(state);
            return state;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public void Dispose()
    {
        // A second call is a no-op; later public calls then throw ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _lifecycleGate.Dispose();
    }

    private UpscalePackageState BuildState(bool isInstalling)
    {
        var installedFiles = new List<string>();
        var missingFiles = new List<string>();

        foreach (var asset in PackageAssets)
        {
            var targetPath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            // A zero-length file counts as missing, so an empty leftover file never counts as
            // installed.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                installedFiles.Add(asset.FileName);
            }
            else
            {
                missingFiles.Add(asset.FileName);
            }
        }

        var containsInvalidRequiredFile = RequiredAssets.Any(asset =>
            {
                var targetPath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
                return !File.Exists(targetPath) || new FileInfo(targetPath).Length <= 0;
            });

        // IsInstalled is true if any package file exists, even when a required one is absent. For
        // example, with 2 of 3 files present and a required one missing, IsInstalled is true and
        // IsValid is false, so UpscaleAvailable is false.
        return new UpscalePackageState
        {
            IsInstalled = installedFiles.Count > 0,
            IsValid = !containsInvalidRequiredFile,
            InstalledFiles = installedFiles,
            MissingFiles = missingFiles,
            LastValidationUtc = DateTime.UtcNow,
            InstallPath = _modelRegistry.ModelsRootPath,
            IsInstalling = isInstalling
        };
    }

    private void SetState(UpscalePackageState state)
    {
        lock (_stateGate)
        {
            // The event is raised after the lock is released, so handlers run without holding it.
            _currentState = state;
        }

        try
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Swallowing handler errors keeps a throwing subscriber from turning a finished
            // operation into a failure.
            _logger.LogWarning(ex, "[UPSCALE-PACKAGE] StateChanged subscriber failed.");
        }
    }

    private async Task EnsurePackageAssetsInstalledAsync(
        IProgress<UpscalePackageInstallProgress>? progress,
        CancellationToken ct)
    {
        var totalAssets = PackageAssets.Count;
        for (var index = 0; index < totalAssets; index++)
        {
            ct.ThrowIfCancellationRequested();
            // Reported before each asset, so the completed count equals the number of assets
            // already handled.
            progress?.Report(CreateProgress(UpscalePackageInstallStage.DownloadingAssets, index, totalAssets));
            await EnsureAssetInstalledAsync(PackageAssets[index], ct).ConfigureAwait(false);
        }

        progress?.Report(CreateProgress(UpscalePackageInstallStage.VerifyingAssets, totalAssets, totalAssets));
        // Throws InvalidOperationException when any required asset is missing or empty;
        // InstallAsync's catch then republishes the state and rethrows.
        ValidateInstalledCoreAssets();
    }

    private Task EnsureAssetInstalledAsync(DownloadableAiAsset asset, CancellationToken ct)
    {
        return AiAssetInstallationHelpers.EnsureAssetInstalledAsync(
            _httpClient,
            _modelRegistry.ModelsRootPath,
            asset,
            "Upscale",
            _logger,
            ct);
    }

    private void ValidateInstalledCoreAssets()
    {
        foreach (var asset in RequiredAssets)
        {
            var targetPath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            if (!File.Exists(targetPath))
            {
                throw new InvalidOperationException($"The installed model '{asset.FileName}' is missing.");
            }

            if (new FileInfo(targetPath).Length <= 0)
            {
                throw new InvalidOperationException($"The installed model '{asset.FileName}' is empty.");
            }
        }
    }

    private static UpscalePackageInstallProgress CreateProgress(
        UpscalePackageInstallStage stage,
        int completedUnits,
        int totalUnits)
    {
        return new UpscalePackageInstallProgress
        {
            Stage = stage,
            CompletedUnits = completedUnits,
            TotalUnits = totalUnits
        };
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Every exception is swallowed; the state rebuilt afterwards shows whether the file is
            // still there.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    private void ThrowIfDisposed()
    {
        // Runs before the semaphore wait, so a disposed instance fails fast instead of waiting on
        // a disposed semaphore.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
