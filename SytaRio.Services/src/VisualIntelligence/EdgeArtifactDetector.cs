/*
 * Scores each side of an RGB raster for a band of edge debris and merges the per-side results into
 * one trim verdict. Analyze runs DetectSide once per side. DetectSide sizes a search window from
 * the trim limit, samples evenly spaced pixels along each line, and has BuildProfile record
 * per-line mean colour, spread, line-to-line difference and coverage, working from the edge
 * inwards. FindSeamBoundary tests each candidate line against those arrays using median-based
 * noise estimates. BuildAnalysis then folds the surviving bands into a status, and reports trim
 * amounts only when no band exceeds its limit.
 */
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Finds debris packed against one edge of an image, such as matting left by padded source pixels or a
/// flat fill that came from an overscan border.
///
/// Each side is scanned from the edge inwards. A seam is a line whose change from the previous line is
/// strong, covers most of the line, and clearly exceeds the noise both just beyond it and in the lines
/// before it. When several lines qualify, the deepest one within the search depth is reported.
/// </summary>
public static class EdgeArtifactDetector
{
    // Sampling and look-ahead limits.
    private const int MaxSamplesPerLine = 512;
    /// <summary>
    /// Extra lines profiled past the widest band, so a boundary near the deepest candidate still
    /// has lines after it for the noise, spread and colour medians.
    /// </summary>
    private const int ReferenceDepth = 48;
    /// <summary>
    /// Number of lines after a boundary used for the noise, content-spread and colour medians.
    /// </summary>
    private const int NoiseWindow = 8;

    // Lower bound for the noise estimate, so a perfectly flat run cannot make any step look decisive.
    private const float NoiseFloor = 0.004f;

    // A transition needs a mean absolute line difference of at least 0.02 and must exceed the nearby
    // noise by MinimumSeamRatio.
    private const float MinimumSeamStrength = 0.02f;
    private const float MinimumSeamRatio = 3f;

    // A seam line is material along its length, not speckle.
    private const float MinimumSeamCoverage = 0.6f;

    // Bands flatter than this are treated as overscan fill.
    private const float FlatBandStdDev = 0.02f;

    // Seams this thin skip the look-back noise test.
    private const int ThinBandLines = 3;

    /// <summary>
    /// Checks all four sides for an edge band and combines the findings.
    /// </summary>
    /// <param name="image">Decoded image; EXIF orientation is applied by the caller.</param>
    /// <param name="settings">User-chosen trim limits and minimum confidence.</param>
    public static EdgeArtifactAnalysis Analyze(RasterImage<Rgb24> image, EdgeArtifactTrimSettings settings)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);

        // All later limits come from the normalized copy, and the analysis reports those values
        // rather than the raw settings.
        var normalizedSettings = settings.Normalized();
        var width = image.Width;
        var height = image.Height;

        // With fewer than 4 pixels on a side, depth / 3 in DetectSide would allow at most one
        // line, so the image is reported as having no evidence without scanning.
        if (width < 4 || height < 4)
            return new EdgeArtifactAnalysis
            {
                Status = EdgeArtifactStatus.NoEvidence,
                SourceWidth = width,
                SourceHeight = height,
                MaxTrimPixelsPerSide = normalizedSettings.MaxTrimPixelsPerSide,
                MaxTrimPercentPerSide = normalizedSettings.MaxTrimPercentPerSide,
            };

        // Each side is scanned on its own and adds at most one band, in Top, Bottom, Left, Right
        // order, which Thickness relies on when it takes the first band for a side.
        var bands = new List<EdgeArtifactBand>(4);
        foreach (var side in new[] { EdgeArtifactSide.Top, EdgeArtifactSide.Bottom, EdgeArtifactSide.Left, EdgeArtifactSide.Right })
        {
            var band = DetectSide(image, side, normalizedSettings);
            if (band is not null)
                bands.Add(band);
        }

        return BuildAnalysis(width, height, bands, normalizedSettings);
    }

    private static EdgeArtifactAnalysis BuildAnalysis(
        int width,
        int height,
        IReadOnlyList<EdgeArtifactBand> bands,
        EdgeArtifactTrimSettings settings)
    {
        // One band over its limit turns the whole image into LimitExceeded, not just that side.
        var isExceeded = bands.Count > 0 && bands.Any(static band => band.ExceedsLimit);
        var status = bands.Count == 0 ? EdgeArtifactStatus.NoEvidence :
            isExceeded ? EdgeArtifactStatus.LimitExceeded : EdgeArtifactStatus.TrimRecommended;

        // Trim amounts are filled in only when trimming is recommended. LimitExceeded results
        // still list their bands but carry zero trims.
        var hasTrimCertainty = status == EdgeArtifactStatus.TrimRecommended;
        var top = hasTrimCertainty ? Thickness(bands, EdgeArtifactSide.Top) : 0;
        var bottom = hasTrimCertainty ? Thickness(bands, EdgeArtifactSide.Bottom) : 0;
        var left = hasTrimCertainty ? Thickness(bands, EdgeArtifactSide.Left) : 0;
        var right = hasTrimCertainty ? Thickness(bands, EdgeArtifactSide.Right) : 0;

        // A recommendation that adds up to zero pixels is reported as NoEvidence instead.
        if (hasTrimCertainty && top + bottom + left + right == 0)
            status = EdgeArtifactStatus.NoEvidence;

        return new EdgeArtifactAnalysis
        {
            Status = status,
            SourceWidth = width,
            SourceHeight = height,
            Bands = bands,
            TrimTopPixels = top,
            TrimBottomPixels = bottom,
            TrimLeftPixels = left,
            TrimRightPixels = right,
            MaxTrimPixelsPerSide = settings.MaxTrimPixelsPerSide,
            MaxTrimPercentPerSide = settings.MaxTrimPercentPerSide,
        };
    }

    /// <summary>
    /// Thickness of the first band found for the side, or 0 when that side has none.
    /// </summary>
    private static int Thickness(IReadOnlyList<EdgeArtifactBand> bands, EdgeArtifactSide side) =>
        bands.FirstOrDefault(band => band.Side == side)?.ThicknessPixels ?? 0;

    // ------------------------------------------------------------------ detection

    private static EdgeArtifactBand? DetectSide(
        RasterImage<Rgb24> image,
        EdgeArtifactSide side,
        EdgeArtifactTrimSettings settings)
    {
        // Top and Bottom step through rows, so samples run along the width and depth counts down
        // the height. Left and Right swap the two.
        var horizontal = side is EdgeArtifactSide.Top or EdgeArtifactSide.Bottom;
        var alongLength = horizontal ? image.Width : image.Height;
        var depth = horizontal ? image.Height : image.Width;

        var limit = settings.ResolveLimitPixels(depth);
        // The search reaches beyond the trim limit, which lets bands wider than the limit be found
        // and flagged, but never beyond a third of the side. Example: limit 20 on a 900-line side
        // gives min(300, max(40, 44)) = 44 lines.
        var widestBand = Math.Min(depth / 3, Math.Max(limit * 2, limit + 24));
        if (widestBand < 1)
            return null;

        // Profiles the edge line, the candidate lines and ReferenceDepth more, capped at the image
        // depth. Example: 44 + 48 + 1 = 93 lines.
        var totalLines = Math.Min(depth, widestBand + ReferenceDepth + 1);
        // With fewer than three lines, no boundary would have a line after it to test.
        if (totalLines < 3)
            return null;

        var positions = BuildSamplePositions(alongLength);
        var profile = BuildProfile(image, side, positions, totalLines);

        var seam = FindSeamBoundary(profile, widestBand, (float)settings.MinimumConfidence);
        if (seam is null)
            return null;

        // The boundary index becomes the band thickness, because n lines lie before boundary n.
        var (thickness, strength, coverage, confidence, kind) = seam.Value;
        return new EdgeArtifactBand
        {
            Side = side,
            Kind = kind,
            ThicknessPixels = thickness,
            LimitPixels = limit,
            Confidence = confidence,
            SeamStrength = strength,
            SeamCoverage = coverage,
        };
    }

    private static int[] BuildSamplePositions(int alongLength)
    {
        // Uses at most 512 positions, spread evenly so both ends are included. Example: a length
        // of 1000 gives 512 samples at round(i * 999 / 511), so index 511 maps to 999.
        var count = Math.Min(alongLength, MaxSamplesPerLine);
        var positions = new int[count];

        // A single sample would make the spacing divisor count - 1 zero.
        if (count == 1)
        {
            positions[0] = 0;
            return positions;
        }

        for (var index = 0; index < count; index++)
            positions[index] = (int)Math.Round(index * (alongLength - 1) / (double)(count - 1));

        return positions;
    }

    /// <summary>
    /// Per-line statistics from the edge inwards. Diff and Coverage at line n compare line n with line
    /// n - 1, so a boundary index n means n lines lie before the candidate.
    /// </summary>
    private static LineProfile BuildProfile(RasterImage<Rgb24> image, EdgeArtifactSide side, int[] positions, int totalLines)
    {
        var sampleCount = positions.Length;
        var profile = new LineProfile
        {
            StdDev = new float[totalLines],
            MeanR = new float[totalLines],
            MeanG = new float[totalLines],
            MeanB = new float[totalLines],
            Diff = new float[totalLines],
            Coverage = new float[totalLines],
        };

        // The two channel buffers are swapped after every line, so the previous line's samples
        // stay available without copying.
        var previous = new float[sampleCount * 3];
        var current = new float[sampleCount * 3];
        var lineDiff = new float[sampleCount];

        for (var line = 0; line < totalLines; line++)
        {
            var sumR = 0f;
            var sumG = 0f;
            var sumB = 0f;

            for (var index = 0; index < sampleCount; index++)
            {
                var pixel = ReadPixel(image, side, line, positions[index]);
                var offset = index * 3;

                // Channels are scaled to 0..1, so every threshold in this class is a fraction of
                // full scale.
                var r = pixel.R / 255f;
                var g = pixel.G / 255f;
                var b = pixel.B / 255f;

                current[offset] = r;
                current[offset + 1] = g;
                current[offset + 2] = b;

                sumR += r;
                sumG += g;
                sumB += b;
            }

            var meanR = sumR / sampleCount;
            var meanG = sumG / sampleCount;
            var meanB = sumB / sampleCount;
            profile.MeanR[line] = meanR;
            profile.MeanG[line] = meanG;
            profile.MeanB[line] = meanB;

            var sumSquared = 0f;
            for (var index = 0; index < sampleCount; index++)
            {
                var offset = index * 3;
                var deltaR = current[offset] - meanR;
                var deltaG = current[offset + 1] - meanG;
                var deltaB = current[offset + 2] - meanB;
                // Per-sample variance is averaged over the three channels, which gives StdDev a
                // single spread value for the line.
                sumSquared += (deltaR * deltaR + deltaG * deltaG + deltaB * deltaB) / 3f;
            }

            profile.StdDev[line] = MathF.Sqrt(sumSquared / sampleCount);

            if (line > 0)
            {
                var sumLine = 0f;
                for (var index = 0; index < sampleCount; index++)
                {
                    var offset = index * 3;
                    var deltaR = MathF.Abs(current[offset] - previous[offset]);
                    var deltaG = MathF.Abs(current[offset + 1] - previous[offset + 1]);
                    var deltaB = MathF.Abs(current[offset + 2] - previous[offset + 2]);
                    var lineValue = (deltaR + deltaG + deltaB) / 3f;

                    lineDiff[index] = lineValue;
                    sumLine += lineValue;
                }

                var meanLine = sumLine / sampleCount;
                profile.Diff[line] = meanLine;

                // A sample counts toward coverage when its change is at least 40% of the line's
                // mean change. Example: a mean change of 0.05 sets the cut-off at 0.02.
                var material = meanLine * 0.4f;

                var coverage = 0;
                for (var index = 0; index < sampleCount; index++)
                {
                    if (lineDiff[index] >= material)
                        coverage++;
                }

                profile.Coverage[line] = (float)coverage / sampleCount;
            }

            (current, previous) = (previous, current);
        }

        return profile;
    }

    private static Rgb24 ReadPixel(RasterImage<Rgb24> image, EdgeArtifactSide side, int line, int position) =>
        side switch
        {
            EdgeArtifactSide.Top => image[position, line],
            EdgeArtifactSide.Bottom => image[position, image.Height - 1 - line],
            EdgeArtifactSide.Left => image[line, position],
            _ => image[image.Width - 1 - line, position],
        };

    /// <summary>
    /// Returns the deepest boundary within the scan depth that passes every seam test, or null.
    /// </summary>
    private static (int Thickness, float Strength, float Coverage, float Confidence, EdgeArtifactKind Kind)? FindSeamBoundary(
        LineProfile profile,
        int scanDepth,
        float minimumConfidence)
    {
        (int Thickness, float Strength, float Coverage, float Confidence, EdgeArtifactKind Kind)? best = null;

        // Stops at least one line short of the profile end, so the noise window after the boundary
        // always has a line in it.
        var lastBoundary = Math.Min(scanDepth, profile.LineCount - 2);
        // Starts at 1 because Diff[0] is never set. Each passing boundary overwrites best, so the
        // deepest one wins.
        for (var boundary = 1; boundary <= lastBoundary; boundary++)
        {
            var diff = profile.Diff[boundary];

            if (diff < MinimumSeamStrength)
                continue;

            var coverage = profile.Coverage[boundary];
            if (coverage < MinimumSeamCoverage)
                continue;

            // The transition has to beat the noise just beyond it.
            var boundaryNoise = Median(profile.Diff, boundary + 1, NoiseWindow);
            // Example: a diff of 0.06 against boundary noise of 0.01 passes, since 0.06 ≥ 3 ×
            // 0.01.
            if (diff < MinimumSeamRatio * Math.Max(boundaryNoise, NoiseFloor))
                continue;

            // Deeper candidates also have to beat the lines before them, ignoring the single largest step.
            if (boundary > ThinBandLines)
            {
                var cleanLookBack = MedianIgnoringLargest(profile.Diff, 1, boundary - 1);
                if (diff < MinimumSeamRatio * Math.Max(cleanLookBack, NoiseFloor))
                    continue;
            }

            var contentBefore = Median(profile.StdDev, 0, boundary);
            var contentAfter = Median(profile.StdDev, boundary, NoiseWindow);
            // Spread before the boundary is compared with the spread of the NoiseWindow lines
            // after it. A flat band, or one under 30% of the spread beyond it, counts as Overscan.
            // Example: 0.01 before is Overscan whatever follows.
            var kind = contentBefore <= FlatBandStdDev || contentBefore <= 0.3f * contentAfter
                ? EdgeArtifactKind.Overscan
                : EdgeArtifactKind.ConverterResidue;

            // Uses the same floored noise as the ratio test, so the ratio score cannot blow up on
            // a flat region.
            var confidence = ComputeConfidence(diff, Math.Max(boundaryNoise, NoiseFloor), coverage, kind, ColourDistance(profile, boundary));
            if (confidence < minimumConfidence)
                continue;

            best = (boundary, diff, coverage, confidence, kind);
        }

        return best;
    }

    private static float ComputeConfidence(float seam, float noise, float coverage, EdgeArtifactKind kind, float colourDistance)
    {
        // Starts at 0.34 and adds weighted scores, each clamped to 0..1. The ratio counts from 3
        // up to 12, coverage from 0.6 up to 0.95, and colour shift up to 0.25, plus 0.08 for
        // overscan. Example: ratio 6, coverage 0.8, colour 0.1, residue gives 0.34 + 0.113 + 0.126
        // + 0.024 ≈ 0.603.
        var ratioScore = Math.Clamp((seam / noise - MinimumSeamRatio) / 9f, 0f, 1f);
        var coverageScore = Math.Clamp((coverage - MinimumSeamCoverage) / 0.35f, 0f, 1f);
        var colourScore = Math.Clamp(colourDistance / 0.25f, 0f, 1f);
        var overscanBonus = kind == EdgeArtifactKind.Overscan ? 0.08f : 0f;

        return Math.Clamp(0.34f + 0.34f * ratioScore + 0.22f * coverageScore + 0.06f * colourScore + overscanBonus, 0f, 1f);
    }

    private static float ColourDistance(LineProfile profile, int boundary)
    {
        // Compares the median mean colour of the band lines with that of the NoiseWindow lines
        // from the boundary on, then averages the per-channel gaps on the 0..1 scale.
        var beforeR = Median(profile.MeanR, 0, boundary);
        var beforeG = Median(profile.MeanG, 0, boundary);
        var beforeB = Median(profile.MeanB, 0, boundary);
        var afterR = Median(profile.MeanR, boundary, NoiseWindow);
        var afterG = Median(profile.MeanG, boundary, NoiseWindow);
        var afterB = Median(profile.MeanB, boundary, NoiseWindow);

        return (MathF.Abs(beforeR - afterR) + MathF.Abs(beforeG - afterG) + MathF.Abs(beforeB - afterB)) / 3f;
    }

    private static float MedianIgnoringLargest(float[] values, int start, int count)
    {
        // Fewer than two values leave nothing once the largest is dropped, so 0 is returned.
        if (start >= values.Length || count <= 1)
            return 0f;

        var length = Math.Min(count, values.Length - start);
        if (length <= 1)
            return 0f;

        var sorted = new float[length];
        Array.Copy(values, start, sorted, 0, length);
        Array.Sort(sorted);
        // After the ascending sort, taking the median of the first length - 1 entries drops the
        // largest. Example: 0.01, 0.02, 0.5 gives the median of 0.01 and 0.02, which is 0.015.
        return MedianOfSorted(sorted, length - 1);
    }

    private static float Median(float[] values, int start, int count)
    {
        if (start >= values.Length || count <= 0)
            return 0f;

        // Windows that run past the array end are clipped to the values that exist, and an empty
        // window gives 0.
        var length = Math.Min(count, values.Length - start);
        if (length <= 0)
            return 0f;

        // Sorts a copy, so the profile arrays keep their line order.
        var sorted = new float[length];
        Array.Copy(values, start, sorted, 0, length);
        Array.Sort(sorted);
        return MedianOfSorted(sorted, length);
    }

    private static float MedianOfSorted(float[] sorted, int length)
    {
        if (length <= 0)
            return 0f;

        // Odd lengths take the middle value, and even lengths average the two middle values.
        if (length % 2 == 1)
            return sorted[length / 2];

        return (sorted[length / 2 - 1] + sorted[length / 2]) / 2f;
    }

    /// <summary>
    /// Per-line arrays indexed from the edge inwards, all created with the same length, which
    /// LineCount reads from StdDev.
    /// </summary>
    private sealed class LineProfile
    {
        public required float[] StdDev { get; init; }
        public required float[] MeanR { get; init; }
        public required float[] MeanG { get; init; }
        public required float[] MeanB { get; init; }
        public required float[] Diff { get; init; }
        public required float[] Coverage { get; init; }

        public int LineCount => StdDev.Length;
    }
}
