/*
 * Describes edge-artifact bands found along an image's sides and the per-side trim chosen for
 * them. From these it derives the trimmed size, a normalized crop rectangle and the thickest band
 * over its limit. Bands are not checked against the trim fields, and HasTrim and CropRect need
 * Status to be Trimmable with a positive total trim.
 */
namespace SytaRio.Core.Models;

using System.Linq;

public sealed class EdgeArtifactBand
{
    public EdgeArtifactSide Side { get; init; }

    public EdgeArtifactKind Kind { get; init; }

    public int ThicknessPixels { get; init; }

    public int LimitPixels { get; init; }

    public float Confidence { get; init; }

    public float SeamStrength { get; init; }

    public float SeamCoverage { get; init; }

    public bool ExceedsLimit => this.ThicknessPixels > this.LimitPixels;
}

public sealed class EdgeArtifactAnalysis
{
    public EdgeArtifactStatus Status { get; init; }

    public IReadOnlyList<EdgeArtifactBand> Bands { get; init; } = [];

    public int SourceWidth { get; init; }

    public int SourceHeight { get; init; }

    public int TrimTopPixels { get; init; }

    public int TrimBottomPixels { get; init; }

    public int TrimLeftPixels { get; init; }

    public int TrimRightPixels { get; init; }

    public int MaxTrimPixelsPerSide { get; init; }

    public double MaxTrimPercentPerSide { get; init; }

    public bool HasTrim => this.Status == EdgeArtifactStatus.Trimmable && this.TotalTrimmedPixels > 0;

    public int TotalTrimmedPixels => this.TrimTopPixels + this.TrimBottomPixels + this.TrimLeftPixels + this.TrimRightPixels;

    /// <summary>
    /// Clamped to at least 1, so an oversized trim still gives a usable size; width 100 with left
    /// 60 and right 50 yields 1, not -10.
    /// </summary>
    public int ResultWidth => Math.Max(1, this.SourceWidth - this.TrimLeftPixels - this.TrimRightPixels);

    public int ResultHeight => Math.Max(1, this.SourceHeight - this.TrimTopPixels - this.TrimBottomPixels);

    /// <summary>
    /// Null when no band exceeds its limit; on equal thickness the earlier band in Bands wins,
    /// because OrderByDescending is stable.
    /// </summary>
    public EdgeArtifactBand? BlockingBand => this.Bands
                                                   .Where(static band => band.ExceedsLimit)
                                                   .OrderByDescending(static band => band.ThicknessPixels)
                                                   .FirstOrDefault();

    public NormalizedRect CropRect
    {
        get
        {
            if (!this.HasTrim || this.SourceWidth <= 0 || this.SourceHeight <= 0)
            {
                return NormalizedRect.Empty;
            }

            // Fractions of the source size; left 10 on width 200 gives X 0.05, and result width
            // 180 gives Width 0.9.
            return new NormalizedRect
            {
                X = (float)this.TrimLeftPixels / this.SourceWidth,
                Y = (float)this.TrimTopPixels / this.SourceHeight,
                Width = (float)this.ResultWidth / this.SourceWidth,
                Height = (float)this.ResultHeight / this.SourceHeight
            };
        }
    }

    public static EdgeArtifactAnalysis NotAnalyzed { get; } = new();
}
