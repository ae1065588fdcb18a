/*
 * Upscales one image file fourfold and writes it to a non-colliding path. UpscaleAsync reports
 * progress phases in order. It loads settings if none were passed, analyses the content, and lets
 * the strategy selector pick a model. If that model is installed, the image is blended from
 * model-run tiles; otherwise it is resampled with Lanczos3 into a canvas that can be disk-backed.
 * TestAccelerationAsync builds a fresh session for the first available model profile on a
 * requested device and times one inference. It reports failures as results, not exceptions.
 */
using System.Diagnostics;
using SytaRio.AI.Abstractions;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Enlarges an image four times. The content analysis picks the strategy and model; with the
/// model installed the image runs tile by tile through it and the tiles are blended, otherwise
/// (or in Natural mode without a model) a classical Lanczos resample does the work. The output
/// never overwrites an existing file: a colliding name gets a " (n)" suffix.
/// </summary>
public sealed class UpscaleService : IUpscaleService
{
    /// <summary>
    /// Fixed factor of the classical path; its result always reports this scale.
    /// </summary>
    private const int ClassicalScale = 4;
    /// <summary>
    /// Tile size used when the selected model has no built-in profile.
    /// </summary>
    private const int DefaultTileSize = 128;
    /// <summary>Output rows per band of ClassicalUpscaler, which reports completed bands.</summary>
    private const int ClassicalBandRows = 256;

    private readonly IModelRegistry _modelRegistry;
    private readonly IModelLoaderService _modelLoaderService;
    private readonly IOnnxSessionFactory _sessionFactory;
    private readonly IImageContentAnalyzer _contentAnalyzer;
    private readonly IUpscaleStrategySelector _strategySelector;
    private readonly IUpscaleSettingsStore _settingsStore;
    private readonly ILogger<UpscaleService> _logger;

    public UpscaleService(
        IModelRegistry modelRegistry,
        IModelLoaderService modelLoaderService,
        IOnnxSessionFactory sessionFactory,
        IImageContentAnalyzer contentAnalyzer,
        IUpscaleStrategySelector strategySelector,
        IUpscaleSettingsStore settingsStore,
        ILogger<UpscaleService> logger)
    {
        _modelRegistry = modelRegistry;
        _modelLoaderService = modelLoaderService;
        _sessionFactory = sessionFactory;
        _contentAnalyzer = contentAnalyzer;
        _strategySelector = strategySelector;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public async Task<UpscaleResult> UpscaleAsync(
        string sourcePath,
        string destinationPath,
        bool preferDisk,
        IProgress<UpscaleProgress> progress,
        CancellationToken cancellationToken,
        UpscaleMode pipelineMode = UpscaleMode.Auto,
        bool legacyNeuralOnly = false,
        UpscaleSettings? settings = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        string fileName = Path.GetFileName(sourcePath);
        // Every progress report carries the source file name; a null progress sink is tolerated.
        void Report(UpscalePhase phase, int completed = 0, int total = 0)
            => progress?.Report(new UpscaleProgress { Phase = phase, CurrentFile = fileName, Completed = completed, Total = total });

        Report(UpscalePhase.Preparing);
        // Stored settings are loaded only when the caller passes none.
        settings ??= await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);

        Report(UpscalePhase.Analyzing);
        ImageContentAnalysisResult analysis = await _contentAnalyzer.AnalyzeAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        UpscaleStrategyDecision decision = _strategySelector.Select(analysis);
        foreach (string reason in decision.Reasons)
        {
            _logger.LogInformation("Upscale strategy for {File} (mode {Mode}): {Reason}", fileName, pipelineMode, reason);
        }

        Report(UpscalePhase.ModelSelection);
        string modelId = decision.SelectedModelId;
        // An empty or blank model id counts as not installed, which sends the call to the
        // classical path.
        bool modelInstalled = !string.IsNullOrWhiteSpace(modelId) && _modelLoaderService.ModelExists(modelId);
        // With legacyNeuralOnly the classical fallback is refused, and the call throws before the
        // source image is decoded.
        if (legacyNeuralOnly && !modelInstalled)
        {
            throw new InvalidOperationException($"The upscale model '{modelId}' is not installed.");
        }

        using RasterImage<Rgb24> source = await RasterImage.LoadAsync<Rgb24>(sourcePath, cancellationToken).ConfigureAwait(false);
        // The final path is fixed before any work is written; both branches save to it.
        string outputPath = UpscaleOutputNaming.NextNonCollidingPath(destinationPath);
        // Any output path that UpscaleOutputNaming.IsJpeg rejects is written as PNG. JPEG quality
        // is clamped, so 0 becomes 1 and 150 becomes 100.
        IImageEncoder encoder = UpscaleOutputNaming.IsJpeg(outputPath)
            ? new Imaging.Formats.Jpeg.JpegEncoder { Quality = Math.Clamp(settings.JpegQuality, 1, 100) }
            : new Imaging.Formats.Png.PngEncoder();

        if (modelInstalled)
        {
            var device = new OnnxDeviceRequest { Preference = settings.Accelerator, DeviceIndex = settings.PreferredGpuIndex };
            Report(UpscalePhase.LoadingModel);
            LoadedOnnxModel model = await _modelLoaderService.GetOrLoadAsync(modelId, cancellationToken, device).ConfigureAwait(false);
            // Profile ids match the model id case-insensitively.
            UpscaleModelProfile? profile = UpscaleModelProfileCatalog.BuiltIn.FirstOrDefault(p => string.Equals(p.Id, modelId, StringComparison.OrdinalIgnoreCase));
            int tileSize = profile?.TileSize ?? DefaultTileSize;
            // Overlap precedence: the decision's value if positive, else the profile's, else 32;
            // the ?: binds looser than ??, so 32 applies only when no profile is found.
            int overlap = decision.RecommendedOverlap > 0 ? decision.RecommendedOverlap : profile?.RecommendedOverlap ?? 32;

            // Tiles are blended with a raised-cosine window, and each finished tile is reported as
            // NeuralUpscale progress.
            BlendOutcome outcome = await Task.Run(() => TiledBlender.Blend(
                source,
                tileSize,
                overlap,
                preferDisk,
                tile => RunTile(model.Session, tile),
                BlendWindowKind.RaisedCosine,
                computeDiagnostics: false,
                (done, total) => Report(UpscalePhase.NeuralUpscale, done, total),
                cancellationToken), cancellationToken).ConfigureAwait(false);
            using (outcome.Canvas)
            {
                // Blend anomalies are only logged; the image is still saved.
                if (outcome.HasZeroWeight || outcome.HasNonFinite)
                {
                    _logger.LogWarning("Upscale blend of {File} reported ZeroWeight={ZeroWeight} NonFinite={NonFinite}.", fileName, outcome.HasZeroWeight, outcome.HasNonFinite);
                }

                Report(UpscalePhase.Saving);
                await Task.Run(() => outcome.Canvas.Save(outputPath, encoder), cancellationToken).ConfigureAwait(false);
            }

            // Scale comes from the blend geometry rather than ClassicalScale, along with the tile
            // count and the execution provider that ran.
            return new UpscaleResult(outputPath, outcome.Geometry.Scale, outcome.TileCount, model.ExecutionProvider);
        }

        _logger.LogInformation("Upscale model {ModelId} is not installed; using the classical resampler for {File}.", modelId, fileName);
        Report(UpscalePhase.ClassicalPreparation);
        await Task.Run(() =>
        {
            using IUpscaleCanvas canvas = UpscaleCanvasFactory.Create(preferDisk, source.Width * ClassicalScale, source.Height * ClassicalScale);
            // Band progress totals are the ceiling of canvas rows over 256. A 1000-row source
            // gives 4000 rows and (4000+255)/256 = 16 bands.
            new ClassicalUpscaler().UpscaleTo(
                source,
                canvas,
                ClassicalScale,
                ClassicalResampler.Lanczos3,
                new Progress<int>(band => Report(UpscalePhase.ClassicalPreparation, band, (canvas.Height + ClassicalBandRows - 1) / ClassicalBandRows)),
                cancellationToken);
            Report(UpscalePhase.Saving);
            canvas.Save(outputPath, encoder);
        }, cancellationToken).ConfigureAwait(false);
        // The classical result reports no tiles and the provider name "Classical".
        return new UpscaleResult(outputPath, ClassicalScale, 0, "Classical");
    }

    public async Task<UpscaleAccelerationTestResult> TestAccelerationAsync(OnnxDeviceRequest deviceRequest, CancellationToken ct = default)
    {
        // Only the first installed profile is tested; the session is created directly, bypassing
        // the loader's GetOrLoadAsync.
        UpscaleModelProfile? profile = UpscaleModelProfileCatalog.GetAvailable(_modelRegistry.ModelsRootPath).FirstOrDefault();
        if (profile is null)
        {
            return new UpscaleAccelerationTestResult(false, string.Empty, false, Array.Empty<OnnxProviderAttempt>(), 0, "No upscale model is installed.");
        }

        return await Task.Run(() =>
        {
            // Elapsed time covers both session creation and the single test inference.
            var stopwatch = Stopwatch.StartNew();
            OnnxSessionCreationResult created;
            try
            {
                created = _sessionFactory.CreateSession(Path.Combine(_modelRegistry.ModelsRootPath, profile.ModelFile), deviceRequest, ct);
            }
            catch (Exception exception) when (exception is OnnxRuntimeException or InvalidOperationException or DllNotFoundException or FileNotFoundException)
            {
                // Only these four exception types become a failure result; any other exception
                // propagates to the caller.
                return new UpscaleAccelerationTestResult(false, string.Empty, false, Array.Empty<OnnxProviderAttempt>(), stopwatch.Elapsed.TotalMilliseconds, exception.Message);
            }

            using (created.Session)
            {
                try
                {
                    // An all-zero tile of the profile's tile size is enough to check that the
                    // device can run the model and to time it.
                    var tile = new DenseTensor<float>([1, 3, profile.TileSize, profile.TileSize]);
                    RunTile(created.Session, tile);
                    stopwatch.Stop();
                    return new UpscaleAccelerationTestResult(true, created.ExecutionProvider, created.UsedGpu, created.Attempts, stopwatch.Elapsed.TotalMilliseconds, string.Empty);
                }
                catch (OnnxRuntimeException exception)
                {
                    // An inference failure still reports the provider and GPU use chosen at
                    // session creation.
                    return new UpscaleAccelerationTestResult(false, created.ExecutionProvider, created.UsedGpu, created.Attempts, stopwatch.Elapsed.TotalMilliseconds, exception.Message);
                }
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Feeds one NCHW tile to the model's first input and returns the first output flattened, with
    /// its last dimension as the tile size.
    /// </summary>
    private static (float[] Output, int Size) RunTile(InferenceSession session, DenseTensor<float> tile)
    {
        string inputName = session.InputMetadata.Keys.First();
        using var outputs = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tile)]);
        Tensor<float> output = outputs.First().AsTensor<float>();
        return (output.ToArray(), output.Dimensions[^1]);
    }
}
