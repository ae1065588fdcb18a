/*
 * Loads one image, runs edge-artifact detection on it and, when asked and the analysis allows,
 * writes a cropped copy. DetectAsync and TrimAsync share RunAsync and differ only in whether the
 * crop is applied. Unsupported extensions return an Unsupported analysis before the file is
 * opened. The image is auto-oriented before analysis, so trim sides refer to the upright picture.
 * The crop is saved to the caller's path or a free _trimmed name while file access for that path
 * is held.
 */
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.Formats.Webp;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// RunAsync sets OutputPath only after a crop has been saved, so Trimmed marks a written file.
/// </summary>
public sealed record EdgeArtifactTrimOutcome
{
    public required string SourcePath { get; init; }
    public required EdgeArtifactAnalysis Analysis { get; init; }
    public string? OutputPath { get; init; }
    public bool Trimmed => !string.IsNullOrEmpty(OutputPath);
}

public sealed class EdgeArtifactTrimService(ILogger<EdgeArtifactTrimService> logger) : IEdgeArtifactTrimService
{
    public async Task<EdgeArtifactAnalysis> DetectAsync(
        string filePath,
        EdgeArtifactTrimSettings settings,
        CancellationToken ct = default)
    {
        var outcome = await RunAsync(filePath, settings, applyTrim: false, outputPath: null, ct).ConfigureAwait(false);
        return outcome.Analysis;
    }

    public Task<EdgeArtifactTrimOutcome> TrimAsync(
        string filePath,
        EdgeArtifactTrimSettings settings,
        string? outputPath = null,
        CancellationToken ct = default) =>
        RunAsync(filePath, settings, applyTrim: true, outputPath, ct);

    private async Task<EdgeArtifactTrimOutcome> RunAsync(
        string filePath,
        EdgeArtifactTrimSettings settings,
        bool applyTrim,
        string? outputPath,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(settings);

        if (!EdgeArtifactOutputNaming.IsTrimmable(filePath))
            return new EdgeArtifactTrimOutcome
            {
                SourcePath = filePath,
                Analysis = new EdgeArtifactAnalysis { Status = EdgeArtifactStatus.Unsupported },
            };

        // A missing file throws, while an unsupported extension returns a result.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("The image to scan for edge artifacts could not be found.", filePath);

        // Only the first frame is decoded, and metadata is kept.
        using var image = await RasterImage.LoadAsync<Rgb24>(CreateDecoderOptions(), filePath, ct).ConfigureAwait(false);
        image.Mutate(static context => context.AutoOrient());

        ct.ThrowIfCancellationRequested();

        var analysis = EdgeArtifactDetector.Analyze(image, settings);
        // Detection-only runs, and analyses with nothing to trim, return without writing anything.
        if (!applyTrim || !analysis.HasTrim)
            return new EdgeArtifactTrimOutcome
            {
                SourcePath = filePath,
                Analysis = analysis,
            };

        var resolvedOutputPath = string.IsNullOrWhiteSpace(outputPath)
            ? EdgeArtifactOutputNaming.NextNonCollidingPath(EdgeArtifactOutputNaming.BuildResultPath(filePath))
            : outputPath;

        // Access to the output path is held through the crop and save, and released when the
        // method exits through await using.
        await using var access = await CatalogWorkAccess.AcquireFilesAsync([resolvedOutputPath], ct).ConfigureAwait(false);
        // The rectangle starts after the left and top trims, and its size is the analysis's result
        // dimensions.
        var cropRectangle = new Rectangle(
            analysis.TrimLeftPixels,
            analysis.TrimTopPixels,
            analysis.ResultWidth,
            analysis.ResultHeight);

        image.Mutate(context => context.Crop(cropRectangle));
        await SaveWithMaximumQualityAsync(image, resolvedOutputPath, ct).ConfigureAwait(false);

        logger.LogInformation(
            "Trimmed edge artifacts. Source={SourcePath} Output={OutputPath} Top={Top} Bottom={Bottom} Left={Left} Right={Right}",
            filePath,
            resolvedOutputPath,
            analysis.TrimTopPixels,
            analysis.TrimBottomPixels,
            analysis.TrimLeftPixels,
            analysis.TrimRightPixels);

        return new EdgeArtifactTrimOutcome
        {
            SourcePath = filePath,
            Analysis = analysis,
            OutputPath = resolvedOutputPath,
        };
    }

    private static ImageDecodeOptions CreateDecoderOptions() => new()
    {
        RasterConfiguration = RasterConfiguration.Default,
        SkipMetadata = false,
        FrameLimit = 1u,
    };

    private static Task SaveWithMaximumQualityAsync(
        RasterImage image,
        string outputPath,
        CancellationToken ct)
    {
        // Picks the encoder from the output extension. JPEG is written at quality 100, PNG with
        // default settings and WebP lossless. Anything else, including .bmp, goes to SaveAsync.
        var extension = Path.GetExtension(outputPath);

        if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            return image.SaveAsJpegAsync(outputPath, new JpegEncoder { Quality = 100 }, ct);
        }

        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            // PNG is lossless; the default encoder settings are kept.
            return image.SaveAsPngAsync(outputPath, new PngEncoder(), ct);
        }

        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
        {
            // Trim output stays lossless for documents and screenshots even if the source was lossy.
            return image.SaveAsWebpAsync(
                outputPath,
                new WebpEncoder
                {
                    FileFormat = WebpFileFormatType.Lossless,
                    Quality = 100,
                    Method = WebpEncodingMethod.Level6,
                    SkipMetadata = false,
                },
                ct);
        }

        return image.SaveAsync(outputPath, ct);
    }
}
