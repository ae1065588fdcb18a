using SytaRio.AI.Abstractions;
using SytaRio.Astro.Imaging;

using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.Astro;

/// <summary>Deconvolves a luminance plane on a graphics device, and says so when it cannot.</summary>
/// <remarks>
/// Pads the plane by <c>radius</c> on every side with its edge values and convolves with the supplied kernel, so each output
/// sample is the kernel's inner product at that position.
///
/// The execution provider is chosen by the session factory. When no graphics device answers, this convolver declines and the
/// processor does the work. Any failure is logged and the convolver stops trying for the rest of the run.
/// </remarks>
public sealed class OnnxPlaneConvolver : IPlaneConvolver, IDisposable
{
    readonly ILogger _logger;
    readonly IOnnxSessionFactory _factory;
    readonly string? _runtimeRoot;
    readonly object _gate = new();

    InferenceSession? _session;
    string? _modelPath;
    bool _broken;
    int _radius = -1;

    OnnxPlaneConvolver(IOnnxSessionFactory factory, ILogger logger, string? runtimeRoot, string provider)
    {
        _factory = factory;
        _logger = logger;
        _runtimeRoot = runtimeRoot;
        Name = provider;
    }

    /// <inheritdoc />
    public string Name { get; private set; }

    /// <summary>Opens a convolver, or <c>null</c> when the device refuses it.</summary>
    /// <param name="radius">The kernel radius the session is built for. A different radius rebuilds the session, so callers are expected to settle on one per run.</param>
    /// <param name="runtimeRoot">A further folder searched for the native runtime before the session opens. Null adds none.</param>
    public static OnnxPlaneConvolver? TryOpen(IOnnxSessionFactory factory, ILogger logger, int radius, string? runtimeRoot = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // A missing factory or unusable radius means no device path, reported as null like a
        // refusing device, so the caller uses the processor.
        if (factory is null || radius < 1)
            return null;

        var convolver = new OnnxPlaneConvolver(factory, logger, runtimeRoot, "none");
        if (convolver.Prepare(radius, ct))
            return convolver;

        convolver.Dispose();
        return null;
    }

    /// <inheritdoc />
    public bool TryConvolve(float[] source, float[] destination, int width, int height, StarKernel kernel, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // A convolver marked broken never retries; every later call answers false straight away so
        // the processor handles the rest of the run.
        if (_broken || !kernel.Measured || kernel.Radius < 1)
            return false;

        lock (_gate)
        {
            // A kernel with a different radius rebuilds the session and model file here, inside
            // the lock so no other call runs against a closing session.
            if (!Prepare(kernel.Radius, ct))
                return false;

            try
            {
                var edge = 2 * kernel.Radius + 1;
                var input = new DenseTensor<float>(source.AsMemory(), [1, 1, height, width]);
                var weights = new DenseTensor<float>(kernel.Taps.AsMemory(), [1, 1, edge, edge]);
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(OnnxConvolutionModel.Input, input),
                    NamedOnnxValue.CreateFromTensor(OnnxConvolutionModel.Weights, weights),
                };

                using var results = _session!.Run(inputs);
                var tensor = results.First().AsTensor<float>();
                // A size mismatch means the output cannot be copied safely into the destination,
                // so the device is dropped rather than writing part of it.
                if (tensor.Length != destination.Length)
                {
                    _logger.LogWarning(
                        "[ASTRO-STACK] The device returned {Got} samples where {Wanted} were expected; falling back to the processor for the rest of this run.",
                        tensor.Length, destination.Length);
                    _broken = true;
                    return false;
                }

                if (tensor is DenseTensor<float> dense)
                {
                    dense.Buffer.Span.CopyTo(destination);
                }
                else
                {
                    tensor.ToArray().CopyTo(destination, 0);
                }
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "[ASTRO-STACK] {Provider} could not convolve; the processor takes over.", Name);
                _broken = true;
                return false;
            }
        }
    }

    /// <summary>Opens a session built for <paramref name="radius"/>, leaving a convolver that is already correct alone.</summary>
    bool Prepare(int radius, CancellationToken ct)
    {
        if (_broken)
            return false;

        if (_session is not null && _radius == radius)
            return true;

        try
        {
            // Closing first drops the session and model file built for the previous radius before
            // a new pair is made.
            Close();

            var runtimeRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in new[]
            {
                _runtimeRoot,
                AppContext.BaseDirectory,
                Path.GetDirectoryName(typeof(OnnxPlaneConvolver).Assembly.Location),
                Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"),
            })
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                    runtimeRoots.Add(candidate!);
            }

            // Every distinct folder is passed in, compared without case, so the native runtime can
            // be found beside the app, the assembly or the platform folder.
            _factory.EnsureNativeRuntime(runtimeRoots);

            var model = OnnxConvolutionModel.Build(radius);
            // The radius is in the file name, so models for different kernel sizes never share a
            // path.
            _modelPath = Path.Combine(Path.GetTempPath(), TempLitterSweeper.NameFor($"sytario-deconv-{radius}-", ".onnx"));
            File.WriteAllBytes(_modelPath, model);

            var created = _factory.CreateSession(_modelPath, OnnxDeviceRequest.Default, ct);
            if (!created.UsedGpu)
            {
                // No accelerator answered, so the factory fell through to the processor.
                created.Session.Dispose();
                Close();
                _logger.LogInformation("[ASTRO-STACK] No graphics device answered ({Provider}), so the stars are tightened on the processor.", created.ExecutionProvider);
                _broken = true;
                return false;
            }

            _session = created.Session;
            // Radius and session are set together, so the cache check above stays true only for
            // the session that actually exists.
            _radius = radius;
            Name = created.ExecutionProvider;
            _logger.LogInformation("[ASTRO-STACK] The stars are tightened on {Provider}, with a kernel of {Size} taps a side.", Name, 2 * radius + 1);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation(ex, "[ASTRO-STACK] No device could be opened for the deconvolution; the processor will do it.");
            _broken = true;
            Close();
            return false;
        }
    }

    void Close()
    {
        _session?.Dispose();
        _session = null;
        _radius = -1;

        // With no model file, for example after an earlier Close, there is nothing left to delete.
        if (_modelPath is null)
            return;

        try
        {
            // The model file is removed with the session.
            if (File.Exists(_modelPath))
                File.Delete(_modelPath);
        }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
        {
            // A leftover temporary file is only logged, so failing cleanup never turns into a
            // failed convolution.
            _logger.LogDebug(cleanup, "[ASTRO-STACK] The temporary model at {Path} could not be removed.", _modelPath);
        }
        _modelPath = null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            Close();
        }
    }
}
