/*
 * Loads an image, builds an upright preview bounded by a 1024 by 1024 box, computes pixel
 * statistics and quality metrics on that preview, and combines them with EXIF facts into an
 * ImageContentAnalysisResult. AnalyzeAsync drives the flow. ReadMetadata reads EXIF from the
 * full-resolution source, ClassifyKind scores photographic and illustration evidence against fixed
 * thresholds, and Classify packs the decision together with the statistics and metrics.
 * ClassifyKind runs twice per analysis: once to pick the kind that is passed to the quality
 * metrics, and again inside Classify. It is static and depends only on its arguments, so both
 * calls reach the same decision. Any failure other than cancellation is logged and turned into an
 * Unknown, NotAnalyzed result instead of being thrown.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Lightweight, deterministic content analyzer. Does NOT detect faces or animals.
/// </summary>
public sealed class HybridImageContentAnalyzer : IImageContentAnalyzer
{
    /// <summary>
    /// Used as both the width and the height of the target box for the preview resize.
    /// </summary>
    private const int PreviewLongSide = 1024;

    /// <summary>
    /// Consulted only to check IsEnabled and to write the preview before the statistics are
    /// computed.
    /// </summary>
    private readonly IUpscaleDiagnosticsWriter _diagnosticsWriter;
    private readonly ILogger<HybridImageContentAnalyzer> _logger;

    public HybridImageContentAnalyzer(
        IUpscaleDiagnosticsWriter diagnosticsWriter,
        ILogger<HybridImageContentAnalyzer> logger)
    {
        _diagnosticsWriter = diagnosticsWriter;
        _logger = logger;
    }

    public async Task<ImageContentAnalysisResult> AnalyzeAsync(string sourcePath, CancellationToken ct = default)
    {
        // This sits outside the try block, so a request that is already cancelled throws at once
        // instead of being turned into an Unknown result.
        ct.ThrowIfCancellationRequested();
        try
        {
            // Loading as Rgb24 means every later step sees 8-bit RGB pixels, whatever the source
            // format is.
            using var source = await RasterImage.LoadAsync<Rgb24>(sourcePath, ct).ConfigureAwait(false);
            // Metadata is read from the unrotated source, so Width and Height are the stored pixel
            // dimensions taken before AutoOrient, not the preview size.
            var meta = ReadMetadata(source);

            // Analysis runs on a downscaled, 8-bit RGB copy so large sources stay cheap.
            using var preview = source.Clone(ctx =>
            {
                // Orientation is applied before the resize, so the statistics see the image
                // upright as it is meant to be displayed.
                ctx.AutoOrient();
                ctx.Resize(new ResizeOptions { Size = new Size(PreviewLongSide, PreviewLongSide), Mode = ResizeMode.Max });
            });

            if (_diagnosticsWriter.IsEnabled)
            {
                await _diagnosticsWriter.WritePreviewAsync(sourcePath, preview, ct).ConfigureAwait(false);
            }

            // The statistics are computed once and shared by the kind decision, the quality
            // metrics and the final result.
            var stats = ImageStatistics.Compute(preview);
            // Only the kind from this first decision is used here; its reasons and warnings are
            // rebuilt when Classify runs ClassifyKind again.
            var kind = ClassifyKind(meta, stats).Kind;
            // The metrics receive the original width and height alongside the preview.
            var quality = QualityMetrics.Compute(preview, kind, meta.Width, meta.Height);

            return Classify(meta, stats, quality);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing here keeps cancellation from falling into the general catch below and
            // being reported as a failed analysis.
            throw;
        }
        catch (Exception ex)
        {
            // Load errors, unreadable files and metric failures all end up here; the result leaves
            // confidence and every metric at their defaults.
            _logger.LogWarning(ex, "Hybrid content analysis failed for {Source}; returning Unknown.", sourcePath);
            return new ImageContentAnalysisResult
            {
                PrimaryContentKind = ImageContentKind.Unknown,
                ClassificationSource = ClassificationSource.NotAnalyzed,
                AnalysisWarnings = ["Content analysis failed: " + ex.Message],
            };
        }
    }

    private static ImageMetadataFacts ReadMetadata(RasterImage<Rgb24> image)
    {
        var exif = image.Metadata.ExifProfile;
        string? Make = GetExifText(exif, ExifTag.Make);
        string? Model = GetExifText(exif, ExifTag.Model);
        string? Software = GetExifText(exif, ExifTag.Software);
        string? DateTimeOriginal = GetExifText(exif, ExifTag.DateTimeOriginal);

        // The comparison with true turns the null that the null-conditional yields for a missing
        // profile into false; each flag records only that the tag is present, not its value.
        bool hasExposure = exif?.TryGetValue(ExifTag.ExposureTime, out _) == true;
        bool hasIso = exif?.TryGetValue(ExifTag.ISOSpeedRatings, out _) == true;
        bool hasFNumber = exif?.TryGetValue(ExifTag.FNumber, out _) == true;
        bool hasFocalLength = exif?.TryGetValue(ExifTag.FocalLength, out _) == true;

        // "Camera EXIF" is meaningful: a Make plus exposure/ISO/aperture/focal length. Platforms
        // often retain Make only, so Make/Model alone is NOT enough to claim a photograph.
        bool hasCameraExif = !string.IsNullOrWhiteSpace(Make) && (hasExposure || hasIso || hasFNumber || hasFocalLength);

        return new ImageMetadataFacts
        {
            Width = image.Width,
            Height = image.Height,
            Make = Make,
            Model = Model,
            Software = Software,
            DateTimeOriginal = DateTimeOriginal,
            HasExposure = hasExposure,
            HasIso = hasIso,
            HasFNumber = hasFNumber,
            HasFocalLength = hasFocalLength,
            HasCameraExif = hasCameraExif,
            HasIcc = image.Metadata.IccProfile is not null,
        };
    }

    /// <summary>
    /// Maps the content decision, statistics and metrics onto the public result; face, animal and
    /// portrait flags are always false.
    /// </summary>
    private static ImageContentAnalysisResult Classify(ImageMetadataFacts meta, ImageStatistics s, QualityMetrics q)
    {
        var d = ClassifyKind(meta, s);

        // For a 4000 by 3000 source this gives 12.0; the aspect ratio gives 0 instead of dividing
        // by zero when Height is 0.
        double megapixels = (double)meta.Width * meta.Height / 1_000_000d;
        double aspect = meta.Height > 0 ? (double)meta.Width / meta.Height : 0d;

        // The clamp is a guard only, because ClassifyKind produces confidences between 0.2 and
        // 0.85.
        return new ImageContentAnalysisResult
        {
            PrimaryContentKind = d.Kind,
            ContentKindConfidence = Math.Clamp(d.Confidence, 0d, 1d),
            IsPhotographic = d.IsPhotographic,
            IsPortrait = false,
            HasHumanFaces = false,           // No face detector: never claim faces.
            HasAnimalSubject = false,        // No animal detector either.
            HasText = d.HasText,
            IsLineArt = d.IsLineArt,
            IsScreenshotLike = d.IsScreenshotLike,
            IsLikelyGenerated = d.IsLikelyGenerated,
            IsPaintingLike = d.IsPaintingLike,
            IsAnimeLike = d.IsAnimeLike,
            IsGrayscale = s.IsGrayscale,
            Width = meta.Width,
            Height = meta.Height,
            Megapixels = megapixels,
            AspectRatio = aspect,
            GlobalSharpness = q.GlobalSharpness,
            GlobalNoiseLevel = q.GlobalNoiseLevel,
            LumaNoiseLevel = q.LumaNoiseLevel,
            ChromaNoiseLevel = q.ChromaNoiseLevel,
            GlobalJpegArtifactLevel = q.JpegArtifactLevel,
            BlockinessLevel = q.BlockinessLevel,
            RingingLevel = q.RingingLevel,
            ExistingOversharpenLevel = q.ExistingOversharpenLevel,
            GlobalDefocusLevel = q.GlobalDefocusLevel,
            GlobalMotionBlurLevel = q.GlobalMotionBlurLevel,
            EdgeDensity = s.EdgeDensity,
            TextureDensity = s.TextureDensity,
            FlatRegionRatio = s.FlatRegionRatio,
            HighlightClippingRatio = s.HighlightClipRatio,
            ShadowClippingRatio = s.ShadowClipRatio,
            DynamicRangeEstimate = q.DynamicRangeEstimate,
            LowResolutionRisk = q.LowResolutionRisk,
            UpscaleSuitabilityScore = q.UpscaleSuitabilityScore,
            ClassificationSource = ClassificationSource.Heuristic,
            AnalysisWarnings = d.Warnings,
            Reasons = d.Reasons,
            QualityAnalysisReasons = q.Reasons,
            QualityAnalysisWarnings = q.Warnings,
        };
    }

    /// <summary>
    /// Builds two additive scores and several boolean profiles, then picks one kind through a fixed
    /// priority chain while collecting human-readable reasons and warnings.
    /// </summary>
    private static ContentDecision ClassifyKind(ImageMetadataFacts meta, ImageStatistics s)
    {
        // Distinguishes content-kind hypotheses while deliberately NOT identifying the
        // source model/tool. Detection is provisional and confidence-dependent.
        var reasons = new List<string>();
        var warnings = new List<string>();

        // --- Photographic evidence ---
        double photoScore = 0;
        // The weights add up to at most 1.0. Camera EXIF alone (0.45) stays below the 0.5 photo
        // threshold and needs at least one other cue. Without EXIF, noise, colour and texture
        // together (0.55) are enough, but noise and colour alone (0.45) are not.
        if (meta.HasCameraExif) { photoScore += 0.45; reasons.Add("Camera EXIF detected (Make/Model + exposure/ISO/aperture)."); }
        if (s.NoiseEstimate > 0.06) { photoScore += 0.25; reasons.Add("Natural photographic noise present in flat regions."); }
        if (s.UniqueColorRatio > 0.2) { photoScore += 0.2; reasons.Add("High density of unique colors (continuous tone)."); }
        if (s.TextureDensity > 0.25) { photoScore += 0.1; reasons.Add("High natural texture variability."); }
        photoScore = Math.Clamp(photoScore, 0, 1);

        // --- Illustration / graphic evidence ---
        double illustScore = 0;
        // The four weights also add up to 1.0; a palette and flat-area match alone gives 0.6,
        // which passes the illustration threshold of 0.5.
        if (s.FlatRegionRatio > 0.45) { illustScore += 0.3; reasons.Add("Large amount of flat, uniform color areas."); }
        if (s.UniqueColorRatio < 0.06) { illustScore += 0.3; reasons.Add("Very limited color palette."); }
        if (s.NoiseEstimate < 0.02) { illustScore += 0.2; reasons.Add("Almost no photographic noise (synthetic/clean surfaces)."); }
        if (s.AxisAlignedEdgeRatio > 0.45) { illustScore += 0.2; reasons.Add("High density of axis-aligned (horizontal/vertical) edges."); }
        illustScore = Math.Clamp(illustScore, 0, 1);

        // --- Screenshot: dense axis-aligned lines + extremely limited palette. Crisp,
        // sparse axis-aligned edges (UI/chart borders) are kept as Illustration evidence
        // rather than forced into Screenshot — Screenshot needs the stronger density/palette profile. ---
        bool screenshotEdgeDensity = s.AxisAlignedEdgeRatio > 0.5 && s.FlatRegionRatio > 0.4 && s.NoiseEstimate < 0.03;
        // A document requires every screenshot condition as well, so each document is also flagged
        // as a screenshot; the chain below tests documents first.
        bool isDocument = screenshotEdgeDensity && s.SmallHighContrastRunRatio > 0.15; // text-like
        bool isScreenshot = screenshotEdgeDensity;

        // --- Line art: thin high-contrast contours over flat background ---
        bool isLineArt = s.FlatRegionRatio > 0.6 && s.EdgeDensity > 0.05 && s.MeanSaturation < 0.12 && s.UniqueColorRatio < 0.05;

        // --- Anime: saturated flat fills with shaded/outlined look ---
        bool isAnime = illustScore > 0.5 && s.MeanSaturation > 0.35 && s.FlatRegionRatio > 0.4 && s.EdgeDensity > 0.04;

        // --- Painting: large smooth gradient/non-photographic fills ---
        // A broad smooth-tone-with-texture impression that is clearly NOT photographic noise.
        bool isPainting = photoScore < 0.4 && s.NoiseEstimate < 0.04
            && s.UniqueColorRatio > 0.06 && s.UniqueColorRatio < 0.25
            && s.AxisAlignedEdgeRatio < 0.35;

        // --- Photo classification ---
        bool isPhoto = photoScore >= 0.5 && !isScreenshot && !isLineArt;

        // --- Generated-image heuristic (explicitly a heuristic, not detection) ---
        double megapixels = (double)meta.Width * meta.Height / 1_000_000d;
        // The megapixel limit uses the source dimensions, so a clean 8 MP image without EXIF is
        // not flagged.
        bool looksGenerated = !meta.HasCameraExif && s.UniqueColorRatio > 0.2 && !isScreenshot && !isLineArt
            && s.NoiseEstimate < 0.03 && megapixels < 6; // Unusually clean surfaces for a photo.
        if (looksGenerated) { warnings.Add("Generated-image detection is heuristic."); reasons.Add("No camera EXIF and unusually clean surfaces for a photo — weak generated-image hypothesis."); }

        // Software editing hints are informational only; we never claim a generator model.
        if (!string.IsNullOrWhiteSpace(meta.Software))
        {
            // Only these two names are matched, ignoring case; the match adds a reason but changes
            // no score or flag.
            if (meta.Software.Contains("Photoshop", StringComparison.OrdinalIgnoreCase) || meta.Software.Contains("Lightroom", StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add($"Editing software '{meta.Software}' detected — treated as edited, not generated.");
            }
        }

        // The order of the branches is the priority. A document beats a screenshot, which beats
        // line art, which beats a photo. A photo beats anime, painting and plain illustration. An
        // image that matches several profiles takes the first one.
        ImageContentKind kind;
        double confidence;
        if (isDocument)
        {
            kind = ImageContentKind.Document;
            confidence = 0.55;
            reasons.Add("Many small high-contrast text-like regions over flat background.");
        }
        else if (isScreenshot)
        {
            kind = ImageContentKind.Screenshot;
            confidence = 0.55;
            reasons.Add("Predominantly flat colors with strong rectangular structure.");
        }
        else if (isLineArt)
        {
            kind = ImageContentKind.LineArt;
            confidence = 0.5;
            reasons.Add("Thin high-contrast contours with little halftone texture.");
        }
        else if (isPhoto)
        {
            kind = ImageContentKind.Photo;
            // Confidence grows with the evidence, for example a photoScore of 0.7 gives 0.45 +
            // 0.28 = 0.73 and the maximum of 1.0 gives 0.85.
            confidence = 0.45 + (0.4 * photoScore);
        }
        else if (isAnime)
        {
            kind = ImageContentKind.Anime;
            confidence = 0.45;
            reasons.Add("Saturated flat fills with defined outlines (anime-like).");
        }
        else if (isPainting)
        {
            kind = ImageContentKind.Painting;
            confidence = 0.4;
            reasons.Add("Smooth non-photographic tonal fills (painting-like).");
        }
        else if (illustScore >= 0.5)
        {
            kind = ImageContentKind.Illustration;
            confidence = 0.45;
            reasons.Add("Non-photorealistic graphic with smooth fills.");
        }
        else
        {
            kind = ImageContentKind.Unknown;
            // Unknown always triggers the low-confidence warning below; painting at exactly 0.4
            // does not, because that test is strict.
            confidence = 0.2;
        }

        // These warnings are added after the kind is chosen and never change it.
        if (photoScore > 0.4 && illustScore > 0.4) warnings.Add("Ambiguous photo/illustration classification.");
        if (confidence < 0.4) warnings.Add("Low classification confidence.");
        if (meta.HasCameraExif && illustScore > 0.6) warnings.Add("Conflicting metadata and visual evidence.");

        // Face/semantic detection is intentionally NOT performed by this heuristic stage.

        return new ContentDecision(kind, confidence, isPhoto, isDocument, isLineArt, isScreenshot, looksGenerated, isPainting, isAnime, reasons, warnings);
    }

    /// <summary>
    /// Returns null when the profile is missing, the tag is absent or the stored value is null.
    /// </summary>
    private static string? GetExifText(ExifProfile? exif, ExifTag<string> tag)
    {
        if (exif is null) return null;
        return exif.TryGetValue(tag, out var value) ? value?.Value : null;
    }

    /// <summary>
    /// Immutable snapshot of the source dimensions and EXIF and ICC presence, built once per
    /// analysis by ReadMetadata.
    /// </summary>
    private sealed class ImageMetadataFacts
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public string? Make { get; init; }
        public string? Model { get; init; }
        public string? Software { get; init; }
        public string? DateTimeOriginal { get; init; }
        public bool HasExposure { get; init; }
        public bool HasIso { get; init; }
        public bool HasFNumber { get; init; }
        public bool HasFocalLength { get; init; }
        public bool HasCameraExif { get; init; }
        public bool HasIcc { get; init; }
    }

    /// <summary>
    /// Positional record: HasText carries isDocument and IsPhotographic carries isPhoto, which the
    /// result copies field for field.
    /// </summary>
    private readonly record struct ContentDecision(
        ImageContentKind Kind,
        double Confidence,
        bool IsPhotographic,
        bool HasText,
        bool IsLineArt,
        bool IsScreenshotLike,
        bool IsLikelyGenerated,
        bool IsPaintingLike,
        bool IsAnimeLike,
        List<string> Reasons,
        List<string> Warnings);
}
