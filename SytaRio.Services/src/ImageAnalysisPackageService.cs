/*
 * Manages a set of downloadable image-analysis model files under the model registry's root folder.
 * It reports which required files are present and non-empty, downloads the package assets on
 * request, deletes the required assets on removal, and tells callers whether visual analysis can
 * run. Validate, install and remove run one at a time behind a semaphore. Each of them rebuilds a
 * state snapshot from disk and publishes it through SetState, which swaps the snapshot under a
 * lock and raises StateChanged.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ImageAnalysisPackageService : IImageAnalysisPackageService, IVisualAnalysisAvailabilityService, IDisposable
{
    private static readonly IReadOnlyList<DownloadableAiAsset> RequiredAssets = AiAssetCatalog.ImageAnalysisCoreAssets;
    private static readonly IReadOnlyList<DownloadableAiAsset> PackageAssets = AiAssetCatalog.ImageAnalysisPackageAssets;

    /// <summary>
    /// The infinite timeout stops long model downloads from being cut off by HttpClient's default
    /// timeout, so the cancellation token is the only way to stop a download.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private readonly IModelRegistry _modelRegistry;
    private readonly IOpenCvCapabilityService _openCvCapability;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly ILogger<ImageAnalysisPackageService> _logger;
    /// <summary>
    /// Serializes validate, install and remove, so a disk scan never runs alongside a download or a
    /// deletion started through this service.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards only the snapshot reference, so CurrentState and VisualAnalysisAvailable stay
    /// readable while a lifecycle operation holds the semaphore.
    /// </summary>
    private readonly object _stateGate = new();

    private bool _disposed;
    private ImageAnalysisPackageState _currentState;

    public ImageAnalysisPackageService(
        IModelRegistry modelRegistry,
        IOpenCvCapabilityService openCvCapability,
        ILocalAiManagementService localAiManagementService,
        ILogger<ImageAnalysisPackageService> logger)
    {
        _modelRegistry = modelRegistry;
        _openCvCapability = openCvCapability;
        _localAiManagementService = localAiManagementService;
        _logger = logger;
        Directory.CreateDirectory(_modelRegistry.ModelsRootPath);
        // The initial snapshot is read from disk synchronously and raises no StateChanged, because
        // no subscriber can exist yet.
        _currentState = BuildState(false);
    }

    public event EventHandler? StateChanged;

    public bool VisualAnalysisAvailable
    {
        get
        {
            lock (_stateGate)
            {
                // Partial files, an install in progress, missing OpenCV or a missing managed ONNX
                // runtime each make this false.
                return _currentState.IsInstalled
                       && _currentState.IsValid
                       && !_currentState.IsInstalling
                       && _openCvCapability.OpenCvAvailable
                       && _localAiManagementService.IsManagedOnnxRuntimeInstalled();
            }
        }
    }

    public ImageAnalysisPackageState CurrentState
    {
        get
        {
            lock (_stateGate)
            {
                return _currentState;
            }
        }
    }

    public async Task<ImageAnalysisPackageState> GetStateAsync(CancellationToken ct = default)
    {
        // Rescans the disk instead of returning the cached snapshot, and waits behind any running
        // install or removal.
        return await ValidateAsync(ct).ConfigureAwait(false);
    }

    public async Task<ImageAnalysisPackageState> ValidateAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = BuildState(false);
            SetState(state);
            return state;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<ImageAnalysisPackageState> InstallAsync(
        IProgress<ImageAnalysisPackageInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // The installing snapshot is published before any download starts, so
            // VisualAnalysisAvailable reads false for the whole install.
            SetState(BuildState(true));
            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.PreparingDownload, 0, 100));

            await EnsurePackageAssetsInstalledAsync(progress, ct).ConfigureAwait(false);

            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.ValidatingInstall, 100, 100));
            await _localAiManagementService.EnsureManagedOnnxRuntimeAsync(ct).ConfigureAwait(false);
            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Completed, 100, 100));

            var state = BuildState(false);
            SetState(state);
            return state;
        }
        catch
        {
            // Runs on cancellation as well as on failure. Rebuilding with isInstalling false keeps
            // the flag from staying set, and any files already downloaded then show as installed
            // but invalid.
            var state = BuildState(false);
            SetState(state);
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<ImageAnalysisPackageState> RemoveAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the required assets are deleted here, not every package asset. File deletion
            // failures are swallowed, while a failing registry-entry removal aborts the loop and
            // skips the state refresh.
            foreach (var asset in RequiredAssets)
            {
                var targetPath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
                TryDeleteFile(targetPath);
                await AiAssetInstallationHelpers.RemoveEntryAsync(
                    _modelRegistry.ModelsRootPath,
                    asset.TargetRelativePath,
                    ct).ConfigureAwait(false);
            }

            var state = BuildState(false);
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
        // A second call returns early. After the first call, every public operation throws
        // ObjectDisposedException from ThrowIfDisposed.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _lifecycleGate.Dispose();
    }

    private ImageAnalysisPackageState BuildState(bool isInstalling)
    {
        var installedFiles = new List<string>();
        var missingFiles = new List<string>();

        foreach (var asset in RequiredAssets)
        {
            var targetPath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            // A zero-length file counts as missing. For example, with three required assets and
            // one of them empty, IsInstalled is true, IsValid is false and MissingFiles holds one
            // name.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                installedFiles.Add(asset.FileName);
            }
            else
            {
                missingFiles.Add(asset.FileName);
            }
        }

        return new ImageAnalysisPackageState
        {
            IsInstalled = installedFiles.Count > 0,
            IsValid = missingFiles.Count == 0,
            InstalledFiles = installedFiles,
            MissingFiles = missingFiles,
            LastValidationUtc = DateTime.UtcNow,
            InstallPath = _modelRegistry.ModelsRootPath,
            IsInstalling = isInstalling
        };
    }

    private void SetState(ImageAnalysisPackageState state)
    {
        lock (_stateGate)
        {
            _currentState = state;
        }

        try
        {
            // A handler exception is logged and swallowed, so a faulty subscriber cannot fail an
            // install or removal. Handlers after the failing one in the multicast list are not
            // invoked.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[IMAGE-ANALYSIS-PACKAGE] StateChanged subscriber failed.");
        }
    }

    private async Task EnsurePackageAssetsInstalledAsync(
        IProgress<ImageAnalysisPackageInstallProgress>? progress,
        CancellationToken ct)
    {
        var totalAssets = PackageAssets.Count;
        for (var index = 0; index < totalAssets; index++)
        {
            ct.ThrowIfCancellationRequested();
            // The count is reported before each download, so CompletedUnits means assets already
            // finished. With four assets the reports read 0, 1, 2 and 3 of 4, and then 4 of 4 at
            // the commit stage.
            progress?.Report(CreateProgress(
                ImageAnalysisPackageInstallStage.DownloadingAssets,
                index,
                totalAssets));
            await EnsureAssetInstalledAsync(PackageAssets[index], ct).ConfigureAwait(false);
        }

        progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.CommittingInstall, totalAssets, totalAssets));
        // Checks the required assets rather than the ones just downloaded. Its
        // InvalidOperationException reaches the catch in InstallAsync, which resets the state and
        // rethrows.
        ValidateInstalledAssets();
        progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.ValidatingInstall, totalAssets, totalAssets));
    }

    private Task EnsureAssetInstalledAsync(DownloadableAiAsset asset, CancellationToken ct)
    {
        // Delegates to the shared helper, passing this service's unbounded HttpClient and models
        // root.
        return AiAssetInstallationHelpers.EnsureAssetInstalledAsync(
            _httpClient,
            _modelRegistry.ModelsRootPath,
            asset,
            "ImageAnalysis",
            _logger,
            ct);
    }
    
    private void ValidateInstalledAssets()
    {
        foreach (var asset in RequiredAssets)
        {
            var path = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException($"The installed model '{asset.FileName}' is missing.");
            }

            if (new FileInfo(path).Length <= 0)
            {
                throw new InvalidOperationException($"The installed model '{asset.FileName}' is empty.");
            }
        }
    }

    /// <summary>
    /// The preparing and completion stages in InstallAsync pass 0 to 100 or 100 of 100, while the
    /// download stages pass asset counts, so consumers must read units together with the stage.
    /// </summary>
    private static ImageAnalysisPackageInstallProgress CreateProgress(
        ImageAnalysisPackageInstallStage stage,
        int completedUnits,
        int totalUnits)
    {
        return new ImageAnalysisPackageInstallProgress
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
            if (File.Exists(path))
            {
                // Any error is swallowed. A locked file therefore stays on disk and still counts
                // as installed in the next snapshot.
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
