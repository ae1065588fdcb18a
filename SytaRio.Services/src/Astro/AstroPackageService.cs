/*
 * Tracks whether the fixed list of Astro model assets is present under the registry's models root,
 * downloads them in order, and deletes them again. Validate, install and remove all run under one
 * async gate, so only one of them runs at a time. Each of them rebuilds a state snapshot from disk
 * and publishes it through SetState, which raises StateChanged. Readers take the snapshot under a
 * separate plain lock, so they never wait behind a long install.
 */
using System.Collections.Immutable;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Owns the exact tracked-star model package and its integrity-checked installation lifecycle.
/// </summary>
public sealed class AstroPackageService : IAstroPackageService, IAstroAvailabilityService, IDisposable
{
    private const string Tag = "Astro";
    private static readonly IReadOnlyList<DownloadableAiAsset> PackageAssets = AiAssetCatalog.AstroPackageAssets;

    private readonly IModelRegistry _modelRegistry;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly ILogger<AstroPackageService> _logger;
    /// <summary>
    /// There is no client-level timeout, so a slow download is cut short only through the
    /// cancellation token passed with it.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Serializes ValidateAsync, InstallAsync and RemoveAsync, so a removal cannot delete files
    /// while an install is writing them.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards only the read and write of _currentState and is never held across an await, so
    /// property reads stay quick during an install.
    /// </summary>
    private readonly object _stateGate = new();
    private bool _disposed;
    private AstroPackageState _currentState;

    public AstroPackageService(
        IModelRegistry modelRegistry,
        ILocalAiManagementService localAiManagementService,
        ILogger<AstroPackageService> logger)
    {
        _modelRegistry = modelRegistry;
        _localAiManagementService = localAiManagementService;
        _logger = logger;

        Directory.CreateDirectory(_modelRegistry.ModelsRootPath);
        // The first snapshot is built directly rather than through SetState, so no StateChanged
        // fires during construction.
        _currentState = BuildState(isInstalling: false);
    }

    public event EventHandler? StateChanged;

    public bool AstroAiAvailable
    {
        get
        {
            lock (_stateGate)
            {
                // The package must be complete, with no install in progress and the managed ONNX
                // runtime present. For example, with two of three assets on disk, IsInstalled is
                // true but IsValid is false, so this returns false.
                return _currentState.IsInstalled &&
                       _currentState.IsValid &&
                       !_currentState.IsInstalling &&
                       _localAiManagementService.IsManagedOnnxRuntimeInstalled();
            }
        }
    }

    public AstroPackageState CurrentState
    {
        get
        {
            lock (_stateGate)
            {
                return _currentState;
            }
        }
    }

    public Task<AstroPackageState> GetStateAsync(CancellationToken ct = default)
    {
        // Rescans the disk under the lifecycle gate rather than returning the cached CurrentState
        // snapshot.
        return ValidateAsync(ct);
    }

    public async Task<AstroPackageState> ValidateAsync(CancellationToken ct = default)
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

    public async Task<AstroPackageState> InstallAsync(
        IProgress<AstroPackageInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // Publishing IsInstalling first makes AstroAiAvailable read false for the whole
            // install.
            SetState(BuildState(isInstalling: true));
            progress?.Report(Progress(AstroPackageInstallStage.PreparingDirectory, 0, PackageAssets.Count));

            for (int index = 0; index < PackageAssets.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // The completed count is the number of assets finished before this one. With two
                // assets, this reports 0/2 and then 1/2, and verification reports 2/2.
                progress?.Report(Progress(AstroPackageInstallStage.DownloadingModel, index, PackageAssets.Count));
                await AiAssetInstallationHelpers.EnsureAssetInstalledAsync(
                    _httpClient,
                    _modelRegistry.ModelsRootPath,
                    PackageAssets[index],
                    Tag,
                    _logger,
                    ct).ConfigureAwait(false);
            }

            progress?.Report(Progress(AstroPackageInstallStage.VerifyingModel, PackageAssets.Count, PackageAssets.Count));
            foreach (DownloadableAiAsset asset in PackageAssets)
            {
                // Re-checks every asset after the download loop and fails the install if any file
                // is missing or empty.
                if (!AiAssetInstallationHelpers.IsPresent(_modelRegistry.ModelsRootPath, asset))
                {
                    throw new InvalidOperationException($"The installed model '{asset.FileName}' is missing or empty.");
                }
            }

            progress?.Report(Progress(AstroPackageInstallStage.VerifyingRuntime, PackageAssets.Count, PackageAssets.Count));
            await _localAiManagementService.EnsureManagedOnnxRuntimeAsync(ct).ConfigureAwait(false);
            progress?.Report(Progress(AstroPackageInstallStage.Complete, PackageAssets.Count, PackageAssets.Count));

            var state = BuildState(isInstalling: false);
            SetState(state);
            return state;
        }
        catch
        {
            // Any failure, cancellation included, republishes the on-disk state with IsInstalling
            // cleared before rethrowing. Files that finished downloading therefore show up as
            // installed but not valid.
            SetState(BuildState(isInstalling: false));
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<AstroPackageState> RemoveAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (DownloadableAiAsset asset in PackageAssets)
            {
                string path = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
                // A failed delete is only logged, so the remaining files and registry entries are
                // still processed. The next snapshot will list that file as installed.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "[ASTRO-PACKAGE] {File} could not be deleted.", path);
                }

                // The registry entry is removed even when the file could not be deleted.
                await AiAssetInstallationHelpers
                    .RemoveEntryAsync(_modelRegistry.ModelsRootPath, asset.TargetRelativePath, ct)
                    .ConfigureAwait(false);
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
        // Repeated calls return at once. Dispose does not wait for the lifecycle gate to be
        // released.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _lifecycleGate.Dispose();
    }

    private AstroPackageState BuildState(bool isInstalling)
    {
        var installed = new List<string>();
        var missing = new List<string>();
        foreach (DownloadableAiAsset asset in PackageAssets)
        {
            if (AiAssetInstallationHelpers.IsPresent(_modelRegistry.ModelsRootPath, asset))
            {
                installed.Add(asset.FileName);
            }
            else
            {
                missing.Add(asset.FileName);
            }
        }

        // IsInstalled means at least one asset is present, and IsValid means none is missing. With
        // three assets, one present gives true and false; all three present gives true and true.
        return new AstroPackageState
        {
            IsInstalled = installed.Count > 0,
            IsValid = missing.Count == 0,
            InstalledFiles = installed,
            MissingFiles = missing,
            LastValidationUtc = DateTime.UtcNow,
            InstallPath = _modelRegistry.ModelsRootPath,
            IsInstalling = isInstalling
        };
    }

    private void SetState(AstroPackageState state)
    {
        lock (_stateGate)
        {
            _currentState = state;
        }

        // The event is raised after the lock is released. A subscriber exception is logged and
        // does not fail an operation whose state has already been committed.
        try { StateChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "[ASTRO-PACKAGE] StateChanged subscriber failed."); }
    }

    private static AstroPackageInstallProgress Progress(AstroPackageInstallStage stage, int completed, int total)
    {
        return new AstroPackageInstallProgress
        {
            Stage = stage,
            CompletedUnits = completed,
            TotalUnits = total
        };
    }

    private void ThrowIfDisposed()
    {
        // Each lifecycle method calls this before waiting on the gate, because waiting on a
        // disposed semaphore would throw instead.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
