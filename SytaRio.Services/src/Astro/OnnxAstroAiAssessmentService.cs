using System.Runtime.CompilerServices;

using SytaRio.AI.Abstractions;
using SytaRio.Astro.Imaging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;

using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.Astro;

/// <summary>Runs the bundled frame-quality model on a reference plane.</summary>
/// <remarks>
/// The service does not gate anything. It answers what the network saw, the caller combines that with the measurements and
/// decides, and when the model is missing or cannot be loaded the answer is absent and the caller is back on the classical
/// rules.
/// </remarks>
public sealed partial class OnnxAstroAiAssessmentService : IAstroAiAssessmentService
{
    /// <summary>The model's registry key.</summary>
    public const string ModelKey = "astro_frame_quality_v1";

    const string InputName = "plane";
    const string FrameOutputName = "frame_confidence";
    const string CellsOutputName = "cells";

    readonly IModelRegistry _registry;
    readonly IModelLoaderService _loader;
    readonly IAstroAvailabilityService _availability;
    readonly ILogger<OnnxAstroAiAssessmentService> _logger;
    readonly object _gate = new();

    string? _failure;
    (string Path, long Bytes, DateTime Modified, string Sha256)? _hash;

    /// <summary>Creates the service over the model registry, the model loader and the availability check.</summary>
    public OnnxAstroAiAssessmentService(
        IModelRegistry registry,
        IModelLoaderService loader,
        IAstroAvailabilityService availability,
        ILogger<OnnxAstroAiAssessmentService> logger)
    {
        _registry = registry;
        _loader = loader;
        _availability = availability;
        _logger = logger;
    }

    /// <inheritdoc />
    public AstroAiStatus Status
    {
        get
        {
            if (!_availability.AstroAiAvailable || !_registry.ModelExists(ModelKey))
                return AstroAiStatus.NotInstalled;

            lock (_gate)
            {
                if (_failure is not null)
                    return AstroAiStatus.Failed(_failure);
            }

            var hash = HashOfModel();
            return hash is null
                ? AstroAiStatus.Failed("the model file could not be read")
                : new AstroAiStatus(AstroAiState.Callable, ModelKey, hash, 0, "");
        }
    }

    /// <inheritdoc />
    public AstroAiInputScope InputScope => AstroAiInputScope.GlobalObservation;

    /// <inheritdoc />
    public async Task<AstroAiAssessment?> AssessAsync(
        ReadOnlyMemory<float> samples, int width, int height,
        int sourceWidth, int sourceHeight, AstroSessionNoise? session = null, CancellationToken ct = default)
    {
        // Rejects an empty grid and a buffer shorter than one sample per pixel; longer buffers are
        // accepted and only the first width times height samples are read.
        if (width < 1 || height < 1 || samples.Length < width * height) return null;

        // Status is read once and handed to the inference, so the key and hash recorded with the
        // assessment match the check that allowed the run.
        var status = Status;
        if (status.State is not AstroAiState.Callable) return null;

        LoadedOnnxModel model;
        try
        {
            model = await _loader.GetOrLoadAsync(ModelKey, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A load failure is remembered, so Status reports Failed from then on and later calls
            // return null without touching the loader again.
            lock (_gate)
            {
                _failure = ex.Message;
            }
            _logger.LogWarning(ex, "[ASTRO-AI] {Model} could not be loaded; the run is classical.", ModelKey);
            return null;
        }

        try
        {
            // Inference runs off the caller's thread.
            return await Task.Run(() => Infer(model, samples, width, height, sourceWidth, sourceHeight, status, session, ct), ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ASTRO-AI] Inference failed on a {Width}x{Height} plane.", width, height);
            return null;
        }
    }

    static AstroAiAssessment? Infer(
        LoadedOnnxModel model, ReadOnlyMemory<float> plane, int width, int height,
        int sourceWidth, int sourceHeight, AstroAiStatus status, AstroSessionNoise? reference, CancellationToken ct)
    {
        var count = width * height;
        // Two planes of the same size, stacked as the model's two input channels; the second half
        // is the validity plane that later weights the cells.
        var planes = new float[2 * count];

        if (reference is not null)
        {
            // The plane's own median is paired with the session's sigma; the session's median stands in when the plane
            // cannot be measured.
            var measured = NoiseScale.Measure(plane.Span, width, height, NoiseEstimator.WholeFrameMad);
            // With no measurable median from the plane, the session's median is used, so the
            // session sigma is always paired with some median.
            var signature = new NoiseStatistics(measured?.Median ?? reference.Median, reference.Sigma);
            NoiseScale.Prepare(plane.Span, width, height, planes.AsSpan(0, count), planes.AsSpan(count, count), signature);
        }
        else
        {
            NoiseScale.Prepare(plane.Span, width, height, planes.AsSpan(0, count), planes.AsSpan(count, count));
        }

        ct.ThrowIfCancellationRequested();

        var session = model.Session;
        // Falls back to the session's only input when the expected name is absent; Single throws
        // when there is more than one, and that ends as a logged failure and a null answer.
        var input = session.InputMetadata.ContainsKey(InputName) ? InputName : session.InputMetadata.Keys.Single();
        // When the names are absent the first output is taken as the frame figure and the last as
        // the cell map, which relies on the model's output order.
        var frameOut = session.OutputMetadata.ContainsKey(FrameOutputName) ? FrameOutputName : session.OutputMetadata.Keys.First();
        var cellsOut = session.OutputMetadata.ContainsKey(CellsOutputName) ? CellsOutputName : session.OutputMetadata.Keys.Last();

        var tensor = new DenseTensor<float>(planes.AsMemory(), [1, 2, height, width]);
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(input, tensor)], [frameOut, cellsOut]);

        // Stays 1.0 if the frame output never arrives, which counts as full confidence.
        double frame = 1.0;
        float[] cells = [];
        int cellsX = 0, cellsY = 0;
        foreach (var result in results)
        {
            var value = result.AsTensor<float>();
            if (result.Name == frameOut)
            {
                frame = value.ToArray()[0];
            }
            else if (result.Name == cellsOut && value.Dimensions.Length == 4)
            {
                cellsY = value.Dimensions[2];
                cellsX = value.Dimensions[3];
                cells = value.ToArray();
                // Cells are clamped into 0 to 1 before weighting, so the frame figure cannot leave
                // that range through one out-of-range cell.
                for (var i = 0; i < cells.Length; i++) cells[i] = Math.Clamp(cells[i], 0f, 1f);
            }
        }

        // The frame figure is the coverage-weighted mean of the cell map; the network's pooled output is used only when
        // there are no cells.
        var frameConfidence = cells.Length > 0
            ? FrameConfidenceOf(cells, cellsX, cellsY, planes.AsSpan(count, count), width, height)
            : Math.Clamp(frame, 0, 1);

        return new AstroAiAssessment
        {
            ModelKey = status.ModelKey,
            ModelSha256 = status.ModelSha256,
            FrameConfidence = frameConfidence,
            Cells = cells,
            CellsX = cellsX,
            CellsY = cellsY,
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight,
        };
    }

    /// <summary>The frame figure as the coverage-weighted mean of the cell map.</summary>
    /// <remarks>
    /// Each cell is weighted by the mean validity it covers, never less than 0.001. When the pooled validity grid does not
    /// match the cell grid, the figure is the plain mean of the cells.
    /// </remarks>
    internal static double FrameConfidenceOf(
        ReadOnlySpan<float> cells, int cellsX, int cellsY, ReadOnlySpan<float> validity, int width, int height)
    {
        var (mask, maskX, maskY) = PoolLikeEncoder(validity, width, height);
        // The validity pool mirrors three halvings of the encoder; if the model's cell grid
        // differs from that, the weights cannot be lined up cell for cell.
        if (maskX != cellsX || maskY != cellsY)
        {
            var pooled = 0.0;
            foreach (var cell in cells) pooled += cell;
            // An empty cell map scores 1.0 rather than dividing by zero.
            return cells.Length > 0 ? Math.Clamp(pooled / cells.Length, 0, 1) : 1.0;
        }

        var score = 0.0;
        var weight = 0.0;
        for (var i = 0; i < cells.Length; i++)
        {
            // The floor keeps weight above zero even over a fully invalid grid, so the division
            // below never divides by zero, and all-invalid cells still count a little.
            var w = Math.Max(mask[i], 0.001);
            score += cells[i] * w;
            weight += w;
        }
        return Math.Clamp(score / weight, 0, 1);
    }

    const int PoolWidth = 2;

    /// <summary>Three stages of a two-wide mean pool, each partial block at an edge averaged over the samples it covers.</summary>
    internal static (float[] Mask, int MaskX, int MaskY) PoolLikeEncoder(ReadOnlySpan<float> mask, int width, int height)
    {
        var current = mask.ToArray();
        var currentX = width;
        var currentY = height;

        for (var stage = 0; stage < 3; stage++)
        {
            // Ceiling division, so a trailing odd row or column becomes its own partial block, for
            // example 9 samples pool to 5, then 3, then 2.
            var outX = (currentX + PoolWidth - 1) / PoolWidth;
            var outY = (currentY + PoolWidth - 1) / PoolWidth;
            var next = new float[outX * outY];
            for (var row = 0; row < outY; row++)
            {
                var top = row * PoolWidth;
                var bottom = Math.Min(top + PoolWidth, currentY);
                for (var column = 0; column < outX; column++)
                {
                    var left = column * PoolWidth;
                    var right = Math.Min(left + PoolWidth, currentX);
                    var sum = 0f;
                    for (var y = top; y < bottom; y++)
                        for (var x = left; x < right; x++)
                            sum += current[y * currentX + x];
                    // Dividing by the actual block size keeps edge blocks an honest mean; a
                    // one-sample edge block keeps its value instead of being halved.
                    next[row * outX + column] = sum / ((bottom - top) * (right - left));
                }
            }
            current = next;
            currentX = outX;
            currentY = outY;
        }
        return (current, currentX, currentY);
    }
}
