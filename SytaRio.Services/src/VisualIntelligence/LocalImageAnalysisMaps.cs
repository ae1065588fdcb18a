namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Top-level per-tile numeric surface produced by the local analysis engine.
/// Every value is 0-1 except where noted, normalized against per-image percentiles.
/// </summary>
/// <param name="MeanDetailConfidence">How detail-rich this tile is. Upscaling gate input.</param>
/// <param name="MeanDefocus">Out-of-focus / unsharp tile indicator.</param>
/// <param name="MeanMotionBlur">Directional blur streaks.</param>
/// <param name="MeanNoise">Texture variance that cannot be tied to edges or detail.</param>
/// <param name="MeanJpegArtifacts">Blockiness or mosquito-noise blocks.</param>
/// <param name="MeanFlatness">Low-edge broad solid area (sky, wall, water, skin).</param>
/// <param name="StrongEdgeRatio">Fraction of pixels with dominant directional gradient.</param>
/// <param name="TextRatio">Fraction strongly similar to a small dark glyph layout.</param>
/// <param name="FaceRatio">Fraction showing face-like skin-toned areas.</param>
public sealed record TileLocalMetrics(
    double MeanDetailConfidence,
    double MeanDefocus,
    double MeanMotionBlur,
    double MeanNoise,
    double MeanJpegArtifacts,
    double MeanFlatness,
    double StrongEdgeRatio,
    double TextRatio,
    double FaceRatio);

/// <summary>
/// Dense maps produced by <see cref="LocalImageAnalyzer"/> at a reduced tile grid.
/// Bounded memory: maps are stored at <see cref="LocalMapOptions.TargetLongSide"/>
/// so RAW-file scans do not pin whole-resolution analysis surfaces in memory.
/// </summary>
public sealed class LocalImageAnalysisMaps
{
    /// <summary>Width of the reduced analysis maps in pixels.</summary>
    public int MapWidth { get; init; }

    /// <summary>Height of the reduced analysis maps in pixels.</summary>
    public int MapHeight { get; init; }

    /// <summary>Original source width before map reduction.</summary>
    public int SourceWidth { get; init; }

    /// <summary>Original source height before map reduction.</summary>
    public int SourceHeight { get; init; }

    /// <summary>Lap-variance-based detail confidence 0-1.</summary>
    public required float[] DetailConfidence { get; init; }

    /// <summary>Defocus / out-of-focus blur indicator 0-1.</summary>
    public required float[] DefocusBlur { get; init; }

    /// <summary>Motion-blur streak indicator 0-1.</summary>
    public required float[] MotionBlur { get; init; }

    /// <summary>Noise and texture without edges 0-1.</summary>
    public required float[] Noise { get; init; }

    /// <summary>JPEG blockiness / mosquito noise indicator 0-1.</summary>
    public required float[] JpegArtifact { get; init; }

    /// <summary>Strong straight / directional edges 0-1.</summary>
    public required float[] StrongEdge { get; init; }

    /// <summary>Broad low-activity flat regions 0-1.</summary>
    public required float[] FlatRegion { get; init; }

    /// <summary>General texture and high-frequency detail 0-1.</summary>
    public required float[] Texture { get; init; }

    /// <summary>Text-like protection candidate 0-1; may be null.</summary>
    public float[]? TextProtection { get; init; }

    /// <summary>Face-like region indicator 0-1; may be null.</summary>
    public float[]? FaceRegion { get; init; }

    /// <summary>Large connected subject area 0-1; may be null.</summary>
    public float[]? SubjectRegion { get; init; }

    /// <summary>
    /// Averages maps over a source rectangle for downstream tile scoring.
    /// </summary>
    public TileLocalMetrics AggregateTile(int sourceX, int sourceY, int sourceW, int sourceH)
    {
        // Source coordinates scale to the map by integer division. For example, with a 6000-wide
        // source and a 1024-wide map, sourceX 3000 lands on column 512. MapWidth and MapHeight
        // must be at least 1, otherwise Math.Clamp throws because its minimum exceeds its maximum.
        int mx = Math.Clamp(sourceX * MapWidth / Math.Max(1, SourceWidth), 0, MapWidth - 1);
        // A tile starting past the bottom or right edge is pinned to the last row or column rather
        // than yielding zeros.
        int my = Math.Clamp(sourceY * MapHeight / Math.Max(1, SourceHeight), 0, MapHeight - 1);
        // End bounds are exclusive and rounded down. The minimum of mx + 1 keeps at least one
        // column even for a tile narrower than one map pixel.
        int mw = Math.Clamp((sourceX + sourceW) * MapWidth / Math.Max(1, SourceWidth), mx + 1, MapWidth);
        int mh = Math.Clamp((sourceY + sourceH) * MapHeight / Math.Max(1, SourceHeight), my + 1, MapHeight);

        double sumDetail = 0, sumDefocus = 0, sumMotion = 0;
        double sumNoise = 0, sumJpeg = 0, sumFlat = 0;
        long count = 0;
        long edgeCount = 0, textCount = 0, faceCount = 0;

        for (int py = my; py < mh; py++)
        {
            for (int px = mx; px < mw; px++)
            {
                // Maps are row-major with stride MapWidth, so every array must hold at least
                // MapWidth * MapHeight values.
                int idx = py * MapWidth + px;
                sumDetail += DetailConfidence[idx];
                sumDefocus += DefocusBlur[idx];
                sumMotion += MotionBlur[idx];
                sumNoise += Noise[idx];
                sumJpeg += JpegArtifact[idx];
                sumFlat += FlatRegion[idx];
                // These three ratios count cells above 0.5, unlike the averaged metrics above.
                if (StrongEdge[idx] > .5f) edgeCount++;
                // An absent optional map yields a ratio of 0 rather than an error.
                if (TextProtection is not null && TextProtection[idx] > .5f) textCount++;
                if (FaceRegion is not null && FaceRegion[idx] > .5f) faceCount++;
                count++;
            }
        }

        if (count == 0)
        {
            return new TileLocalMetrics(0, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        return new TileLocalMetrics(
            sumDetail / count,
            sumDefocus / count,
            sumMotion / count,
            sumNoise / count,
            sumJpeg / count,
            sumFlat / count,
            edgeCount / (double)count,
            textCount / (double)count,
            faceCount / (double)count);
    }
}

/// <summary>
/// Controls raster reduction for local analysis maps.
/// </summary>
public sealed class LocalMapOptions
{
    /// <summary>Long edge of the reduced analysis maps.</summary>
    public int TargetLongSide { get; init; } = 1024;

    /// <summary>Neighborhood radius in map pixels for local statistics (not destination pixels).</summary>
    public int WindowRadius { get; init; } = 4;
}
