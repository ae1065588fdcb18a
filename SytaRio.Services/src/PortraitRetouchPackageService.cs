/*
 * Keeps a set of portrait-retouch model files under the model registry's root folder, downloads
 * them on request and checks them against remote SHA-256 metadata. A cached package state is
 * rebuilt from file checks or from checksum checks, stored under a lock and announced through
 * StateChanged. ValidateAsync and InstallAsync share one gate, so only one of them runs at a time.
 * Availability also depends on OpenCV support and on the managed ONNX runtime being installed.
 */
using System.Security.Cryptography;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class PortraitRetouchPackageService : IPortraitRetouchPackageService, IPortraitRetouchAvailabilityService
{
    /// <summary>
    /// Assets are processed in this list's order, and its count is the total for every progress
    /// report.
    /// </summary>
    private static readonly IReadOnlyList<DownloadableAiAsset> RequiredAssets = AiAssetCatalog.PortraitRetouchPackageAssets;

    private readonly IModelRegistry _modelRegistry;
    private readonly IOpenCvCapabilityService _openCvCapability;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly ILogger<PortraitRetouchPackageService> _logger;
    /// <summary>
    /// No client timeout is set, so downloads and metadata requests end only through the caller's
    /// token or the eight-second limit inside validation.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    /// <summary>
    /// Allows one validation or installation at a time, so a validation cannot hash files that an
    /// install is still writing.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards only reads and writes of _currentState, separately from the async gate, so property
    /// getters never wait for a long install.
    /// </summary>
    private readonly object _stateGate = new();
    private bool _disposed;
    private ImageAnalysisPackageState _currentState;

    /// <summary>
    /// Creates the models root before the first state is built, then derives that state from file
    /// presence and size alone, without network access or hashing.
    /// </summary>
    public PortraitRetouchPackageService(
        IModelRegistry modelRegistry,
        IOpenCvCapabilityService openCvCapability,
        ILocalAiManagementService localAiManagementService,
        ILogger<PortraitRetouchPackageService> logger)
    {
        _modelRegistry = modelRegistry;
        _openCvCapability = openCvCapability;
        _localAiManagementService = localAiManagementService;
        _logger = logger;

        Directory.CreateDirectory(_modelRegistry.ModelsRootPath);
        _currentState = BuildLocalState(isInstalling: false);
    }

    public event EventHandler? StateChanged;

    /// <summary>
    /// Reads only the cached state and never revalidates, so the result can be stale until the next
    /// ValidateAsync or InstallAsync stores a new state.
    /// </summary>
    public bool PortraitRetouchAvailable
    {
        get
        {
            lock (_stateGate)
            {
                return _currentState.IsInstalled &&
                       _currentState.IsValid &&
                       !_currentState.IsInstalling &&
                       _openCvCapability.OpenCvAvailable &&
                       _localAiManagementService.IsManagedOnnxRuntimeInstalled();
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

    /// <summary>
    /// Runs a full checksum validation on every call, which involves network requests; use
    /// CurrentState for the cached value.
    /// </summary>
    public async Task<ImageAnalysisPackageState> GetStateAsync(CancellationToken ct = default)
    {
        return await ValidateAsync(ct).ConfigureAwait(false);
    }

    public async Task<ImageAnalysisPackageState> ValidateAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);

        var startedUtc = DateTime.UtcNow;
        try
        {
            _logger.LogInformation(
                "[PORTRAIT-RETOUCH-PACKAGE] Validation started. InstallPath={InstallPath} RequiredAssets={RequiredAssets}",
                _modelRegistry.ModelsRootPath,
                RequiredAssets.Count);

            // The linked source ends validation after eight seconds or on caller cancellation,
            // whichever comes first.
            using var validationCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            validationCts.CancelAfter(TimeSpan.FromSeconds(8));

            // Cancellation raised after the gate is acquired, including the timeout, is caught
            // below and turns into the forced-invalid fallback rather than an exception.
            var state = await BuildChecksumValidatedStateAsync(isInstalling: false, validationCts.Token).ConfigureAwait(false);
            SetState(state);
            _logger.LogInformation(
                "[PORTRAIT-RETOUCH-PACKAGE] Validation completed. IsInstalled={IsInstalled} IsValid={IsValid} Installed={InstalledCount} MissingOrInvalid={MissingCount} ElapsedMs={ElapsedMs:F0}",
                state.IsInstalled,
                state.IsValid,
                state.InstalledFiles.Count,
                state.MissingFiles.Count,
                (DateTime.UtcNow - startedUtc).TotalMilliseconds);
            return state;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "[PORTRAIT-RETOUCH-PACKAGE] Validation failed. InstallPath={InstallPath} ElapsedMs={ElapsedMs:F0}",
                _modelRegistry.ModelsRootPath,
                (DateTime.UtcNow - startedUtc).TotalMilliseconds);
            // The fallback still reports which files exist, but IsValid is false and every
            // required file is listed as missing.
            var fallback = BuildLocalState(isInstalling: false, forceInvalid: true);
            SetState(fallback);
            return fallback;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Downloads each asset in order, ensures the ONNX runtime, then validates checksums; on
    /// failure it stores a forced-invalid state and rethrows.
    /// </summary>
    public async Task<ImageAnalysisPackageState> InstallAsync(
        IProgress<ImageAnalysisPackageInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            ct.ThrowIfCancellationRequested();
            _logger.LogInformation(
                "[PORTRAIT-RETOUCH-PACKAGE] Installation started. InstallPath={InstallPath} Assets={Assets}",
                _modelRegistry.ModelsRootPath,
                RequiredAssets.Count);
            // Publishing IsInstalling first makes PortraitRetouchAvailable report false while
            // files may be half written.
            SetState(BuildLocalState(isInstalling: true));

            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Resolving, 0, RequiredAssets.Count));

            for (var index = 0; index < RequiredAssets.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var asset = RequiredAssets[index];
                // Reports the zero-based index before the asset is fetched, so with 3 assets the
                // downloading reports read 0/3, 1/3 and 2/3, and Finalizing reads 3/3.
                progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Downloading, index, RequiredAssets.Count));
                await EnsureAssetInstalledAsync(asset, ct).ConfigureAwait(false);
            }

            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Finalizing, RequiredAssets.Count, RequiredAssets.Count));
            await _localAiManagementService.EnsureManagedOnnxRuntimeAsync(ct).ConfigureAwait(false);

            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Validating, RequiredAssets.Count, RequiredAssets.Count));
            // Unlike ValidateAsync, this check has no eight-second limit and uses only the
            // caller's token.
            var state = await BuildChecksumValidatedStateAsync(isInstalling: false, ct).ConfigureAwait(false);
            SetState(state);
            progress?.Report(CreateProgress(ImageAnalysisPackageInstallStage.Completed, RequiredAssets.Count, RequiredAssets.Count));
            _logger.LogInformation(
                "[PORTRAIT-RETOUCH-PACKAGE] Installation completed. IsValid={IsValid} Installed={InstalledCount} MissingOrInvalid={MissingCount}",
                state.IsValid,
                state.InstalledFiles.Count,
                state.MissingFiles.Count);
            return state;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PORTRAIT-RETOUCH-PACKAGE] Installation failed.");
            // Recording the invalid state before rethrowing keeps subscribers and availability
            // checks from seeing IsInstalling stay true.
            SetState(BuildLocalState(isInstalling: false, forceInvalid: true));
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _lifecycleGate.Dispose();
    }

    /// <summary>
    /// Checks only that each target file exists and is non-empty, without hashing; forceInvalid
    /// marks the result invalid whatever is on disk.
    /// </summary>
    private ImageAnalysisPackageState BuildLocalState(bool isInstalling, bool forceInvalid = false)
    {
        var installedFiles = new List<string>();
        var missingFiles = new List<string>();

        foreach (var asset in RequiredAssets)
        {
            var filePath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
            {
                installedFiles.Add(asset.FileName);
            }
            else
            {
                missingFiles.Add(asset.FileName);
            }
        }

        // IsInstalled is true when at least one file is present. With 3 assets all present and
        // forceInvalid set, IsInstalled is true, IsValid is false, and MissingFiles holds all 3
        // names while InstalledFiles also holds them.
        return new ImageAnalysisPackageState
        {
            IsInstalled = installedFiles.Count > 0,
            IsValid = !forceInvalid && missingFiles.Count == 0,
            InstalledFiles = installedFiles,
            MissingFiles = missingFiles.Count > 0 ? missingFiles : forceInvalid ? [.. RequiredAssets.Select(asset => asset.FileName)] : missingFiles,
            LastValidationUtc = DateTime.UtcNow,
            InstallPath = _modelRegistry.ModelsRootPath,
            IsInstalling = isInstalling
        };
    }

    /// <summary>
    /// A file counts as installed only if it is non-empty and its local SHA-256 matches the remote
    /// metadata; otherwise its name goes to MissingFiles.
    /// </summary>
    private async Task<ImageAnalysisPackageState> BuildChecksumValidatedStateAsync(bool isInstalling, CancellationToken ct)
    {
        var installedFiles = new List<string>();
        var missingFiles = new List<string>();
        // The manifest is read once up front and reread only after an entry is rewritten, so later
        // lookups see current data.
        var manifest = await AiAssetInstallationHelpers.ReadManifestAsync(_modelRegistry.ModelsRootPath, ct).ConfigureAwait(false);

        foreach (var asset in RequiredAssets)
        {
            ct.ThrowIfCancellationRequested();

            var filePath = AiAssetInstallationHelpers.GetTargetPath(_modelRegistry.ModelsRootPath, asset);
            if (!File.Exists(filePath) || new FileInfo(filePath).Length <= 0)
            {
                missingFiles.Add(asset.FileName);
                _logger.LogWarning(
                    "[PORTRAIT-RETOUCH-PACKAGE] Required asset is missing or empty. FileName={FileName} Path={Path}",
                    asset.FileName,
                    filePath);
                continue;
            }

            // One metadata request per present file, so validation time grows with the number of
            // assets.
            var metadata = await AiAssetInstallationHelpers.GetRemoteMetadataAsync(_httpClient, asset.Url, ct).ConfigureAwait(false);
            var manifestEntry = AiAssetInstallationHelpers.FindEntry(manifest, asset.TargetRelativePath);
            var actualSha256 = await AiAssetInstallationHelpers.ComputeSha256Async(filePath, ct).ConfigureAwait(false);
            // Hashes are compared without regard to case, so upper-case and lower-case hex
            // spellings of the same digest match.
            if (!string.Equals(actualSha256, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                missingFiles.Add(asset.FileName);
                _logger.LogWarning(
                    "[PORTRAIT-RETOUCH-PACKAGE] Required asset checksum mismatch. FileName={FileName} ExpectedSha256={ExpectedSha256} ActualSha256={ActualSha256}",
                    asset.FileName,
                    metadata.Sha256,
                    actualSha256);
                continue;
            }

            // A manifest that differs from the remote metadata does not invalidate a file whose
            // hash matched; the entry is rewritten to match instead.
            if (!AiAssetInstallationHelpers.IsManifestMatch(manifestEntry, metadata))
            {
                _logger.LogInformation(
                    "[PORTRAIT-RETOUCH-PACKAGE] Updating manifest entry after checksum validation. FileName={FileName} Version={Version} Sha256={Sha256}",
                    asset.FileName,
                    metadata.VersionNumber,
                    metadata.Sha256);
                await AiAssetInstallationHelpers.UpsertEntryAsync(_modelRegistry.ModelsRootPath, asset, metadata, ct).ConfigureAwait(false);
                manifest = await AiAssetInstallationHelpers.ReadManifestAsync(_modelRegistry.ModelsRootPath, ct).ConfigureAwait(false);
            }

            _logger.LogInformation(
                "[PORTRAIT-RETOUCH-PACKAGE] Required asset validated. FileName={FileName} Version={Version}",
                asset.FileName,
                metadata.VersionNumber);
            installedFiles.Add(asset.FileName);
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

    /// <summary>
    /// Passes the shared client, the models root and the "PortraitRetouch" label to the shared
    /// helper.
    /// </summary>
    private Task EnsureAssetInstalledAsync(DownloadableAiAsset asset, CancellationToken ct)
    {
        return AiAssetInstallationHelpers.EnsureAssetInstalledAsync(
            _httpClient,
            _modelRegistry.ModelsRootPath,
            asset,
            "PortraitRetouch",
            _logger,
            ct);
    }

    /// <summary>
    /// The event is raised outside the lock, so handlers that read CurrentState do not deadlock.
    /// </summary>
    private void SetState(ImageAnalysisPackageState state)
    {
        lock (_stateGate)
        {
            _currentState = state;
        }

        try
        {
            // A throwing handler is logged and swallowed so it cannot push ValidateAsync into its
            // fallback path; handlers later in the invocation list are skipped when one throws.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PORTRAIT-RETOUCH-PACKAGE] StateChanged subscriber failed.");
        }
    }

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

    /// <summary>
    /// Called before the gate is taken, so a disposed instance fails fast instead of waiting on a
    /// disposed semaphore.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
