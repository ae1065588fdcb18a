using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

public sealed partial class AstroIntegrationService
{
    /// <summary>
    /// The stacked planes with their stars tightened at <see cref="AstroIntegrationOptions.StarTightening"/>,
    /// or <paramref name="channels"/> itself when there is nothing to tighten.
    /// </summary>
    /// <remarks>
    /// The stars' shape is measured once, on channel 1 of a colour stack (channel 0 of a mono one),
    /// and every channel is deconvolved against that same field, so the channels stay registered.
    /// </remarks>
    private FloatPlane[] TightenedFor(
        AstroIntegrationOptions options,
        FloatPlane[] channels,
        int channelCount,
        double skyLevel,
        double skyNoise,
        SkyMask? skyMask,
        IProgress<AstroIntegrationProgress>? progress,
        CancellationToken ct)
    {
        int iterations = StarTightening.IterationsFor(options.StarTightening);
        if (iterations == 0 || channelCount == 0)
            return channels;

        FloatPlane measured = channels[channelCount >= 3 ? 1 : 0];
        BackgroundModel background = BackgroundEstimator.Estimate(measured, BackgroundOptions.Default, ct);
        StarField stars = StarDetector.Detect(measured, background, 0f, ct: ct);
        if (stars.Count == 0)
        {
            _logger.LogInformation("[ASTRO-STACK] No star was found, so the stars are left as they are.");
            return channels;
        }

        // Cells with too few stars of their own take the frame-wide median shape.
        PsfField field = PsfField.Measure(measured, background, stars, ct: ct);

        // The sky level is the pedestal the deconvolution works above; it is only trusted where
        // enough sky was found to measure it.
        double floor = skyMask is { IsUsable: true } ? skyLevel : 0;
        _logger.LogInformation(
            "[ASTRO-STACK] Tightening against the shape of {Stars} stars, {Cells} cells measured on their own, {Iterations} iterations, above a sky of {Sky:0.#####} (noise {Noise:0.#####}).",
            stars.Count, field.MeasuredCells, iterations, floor, skyNoise);

        using OnnxPlaneConvolver? convolver = _onnx is null
            ? null
            : OnnxPlaneConvolver.TryOpen(_onnx, _logger, StarKernel.From(field.Median).Radius,
                _localAi?.GetManagedOnnxRuntimeRoot(), ct);

        int tiles = StarTightening.TileCount(measured.Width, measured.Height);
        int total = Math.Max(1, channelCount * tiles);
        var tightened = (FloatPlane[])channels.Clone();
        for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
        {
            ct.ThrowIfCancellationRequested();
            int channel = channelIndex;
            int before = channel * tiles;
            tightened[channel] = StarTightening.SharpenField(
                channels[channel], field, iterations, floor,
                new Progress<int>(done => progress?.Report(new AstroIntegrationProgress
                {
                    Stage = AstroIntegrationStage.Tightening,
                    Channel = channel + 1,
                    ChannelCount = channelCount,
                    Completed = before + done,
                    Total = total
                })),
                convolver, ct);
        }

        return tightened;
    }
}
