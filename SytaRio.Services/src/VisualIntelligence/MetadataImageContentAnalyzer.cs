using Microsoft.Extensions.Logging;
using SytaRio.Services.Imaging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// <see cref="IImageContentAnalyzer"/> that reads the raster header (dimensions only) and
/// returns an <see cref="ImageContentAnalysisResult"/> with geometry populated and
/// content-based fields left at their "Unknown / not yet measured" defaults.
///
/// <para>Content classification is not implemented yet; this analyzer only reads the header.
/// If the header cannot be read, the result carries a warning instead of an error.</para>
/// </summary>
public sealed class MetadataImageContentAnalyzer : IImageContentAnalyzer
{
    private readonly ILogger<MetadataImageContentAnalyzer> _logger;

    public MetadataImageContentAnalyzer(ILogger<MetadataImageContentAnalyzer> logger)
    {
        _logger = logger;
    }

    public async Task<ImageContentAnalysisResult> AnalyzeAsync(
        string sourcePath,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Header reading is blocking file IO, so it runs on the thread pool; the token only stops
        // the work if it has not started yet.
        return await Task.Run(() =>
        {
            try
            {
                RasterImageInfo info = RasterImage.Identify(sourcePath);

                // Computed in double so a large width × height cannot overflow int; 6000 × 4000
                // gives 24.0.
                double megapixels = (double)info.Width * info.Height / 1_000_000d;
                // A zero height would divide by zero, so the aspect ratio reports 0 instead.
                double aspectRatio = info.Height > 0 ? (double)info.Width / info.Height : 0d;

                return new ImageContentAnalysisResult
                {
                    PrimaryContentKind = ImageContentKind.Unknown,
                    ContentKindConfidence = 0d,
                    Width = info.Width,
                    Height = info.Height,
                    Megapixels = megapixels,
                    AspectRatio = aspectRatio,
                    ClassificationSource = ClassificationSource.Metadata,
                    Reasons = new[]
                    {
                        "Content classification is not implemented yet (stage 1): only header geometry was read.",
                    },
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Image content analysis (header) failed for {Source}.", sourcePath);
                return new ImageContentAnalysisResult
                {
                    PrimaryContentKind = ImageContentKind.Unknown,
                    ClassificationSource = ClassificationSource.NotAnalyzed,
                    AnalysisWarnings = new[] { "Could not read image header: " + ex.Message },
                };
            }
        }, ct).ConfigureAwait(false);
    }
}
