/*
 * Declares positional records that carry tile layout sizes, blend diagnostics and a blend's
 * combined result: the canvas, its geometry, the tile count and the zero-weight and non-finite
 * flags.
 */
using SkiaSharp;

namespace SytaRio.Services.VisualIntelligence;

public sealed record TileGeometry(
    int ModelInputSize,
    int ContextMargin,
    int UsableCore,
    int SourceOverlap,
    int OutputOverlap,
    int BlendWindow,
    int Scale);

public sealed record BlendDiagnostics(
    float MaxSeamError,
    float MeanSeamError,
    bool HasZeroWeight,
    bool HasNonFinite,
    int ThumbWidth,
    int ThumbHeight,
    float[] WeightSum,
    float[] Coverage,
    float[] SeamDifference);

/// <summary>
/// Internal, so only code in this assembly can create or read a blend result.
/// </summary>
internal sealed record BlendOutcome(
    IUpscaleCanvas Canvas,
    TileGeometry Geometry,
    int TileCount,
    bool HasZeroWeight,
    bool HasNonFinite,
    BlendDiagnostics Diagnostics);
