/*
 * Turns a prepared image and optional subject plus a saliency summary into a list of composition
 * observations. Each observation is an info or warning message taken from the localization
 * service. Analyze uses the subject's bounding box as the target region, or the saliency dominant
 * region when there is no subject. The thirds, edge and centering checks run only for a non-empty
 * region. The dead-space, balance and horizon checks always run. Each check appends to one shared
 * list in a fixed order.
 */
using OpenCvSharp;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

internal sealed class CompositionAnalysisService : ICompositionAnalysisService
{
    private readonly ILocalizationService _localizationService;

    public CompositionAnalysisService(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    public CompositionAnalysisResult Analyze(
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        IReadOnlyList<VisualDetectedFace> faces,
        VisualSaliencySummary saliency)
    {
        var observations = new List<VisualObservation>();
        // The checks treat region coordinates as fractions of the frame, compared against 0.5 and
        // 1.
        var targetRegion = primarySubject?.BoundingBox ?? saliency.DominantRegion;

        if (!targetRegion.IsEmpty)
        {
            AnalyzeThirds(targetRegion, observations);
            AnalyzeEdgeTension(targetRegion, observations);
            AnalyzeCentering(targetRegion, observations);
        }

        AnalyzeDeadSpace(targetRegion, saliency, observations);
        AnalyzeBalance(targetRegion, saliency, observations);
        AnalyzeHorizon(image.GrayImage, observations);

        return new CompositionAnalysisResult
        {
            Observations = observations
        };
    }

    private void AnalyzeThirds(NormalizedRect targetRegion, ICollection<VisualObservation> observations)
    {
        // Example: a centre at (0.4, 0.3) lies about 0.075 from the (1/3, 1/3) point, within 0.14,
        // so the thirds note is added.
        var distances = new[]
        {
            Distance(0.33333334f, 0.33333334f, targetRegion.CenterX, targetRegion.CenterY),
            Distance(0.6666667f, 0.33333334f, targetRegion.CenterX, targetRegion.CenterY),
            Distance(0.33333334f, 0.6666667f, targetRegion.CenterX, targetRegion.CenterY),
            Distance(0.6666667f, 0.6666667f, targetRegion.CenterX, targetRegion.CenterY)
        };

        if (distances.DefaultIfEmpty(float.MaxValue).Min() <= 0.14f)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_Thirds")));
        }
    }

    private void AnalyzeEdgeTension(NormalizedRect targetRegion, ICollection<VisualObservation> observations)
    {
        // Warns when any side is within 0.035 of its frame edge. For example, Right 0.97 leaves
        // 0.03 and triggers the warning.
        if (targetRegion.X <= 0.035f ||
            targetRegion.Y <= 0.035f ||
            1f - targetRegion.Right <= 0.035f ||
            1f - targetRegion.Bottom <= 0.035f)
        {
            observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Composition_EdgeTension")));
        }
    }

    private void AnalyzeCentering(NormalizedRect targetRegion, ICollection<VisualObservation> observations)
    {
        // A centre within 0.08 of the middle is always more than 0.14 from every thirds point,
        // since 0.2357 - 0.08 = 0.156. So the thirds and centered notes never both appear.
        var distanceFromCenter = Distance(0.5f, 0.5f, targetRegion.CenterX, targetRegion.CenterY);
        if (distanceFromCenter <= 0.08f)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_Centered")));
        }
    }

    private void AnalyzeDeadSpace(NormalizedRect targetRegion, VisualSaliencySummary saliency, ICollection<VisualObservation> observations)
    {
        // An empty region counts as zero coverage, so only the saliency ratio decides. Example:
        // saliency 0.15 with a 0.4 × 0.5 region (0.2) adds the note.
        var dominantCoverage = targetRegion.IsEmpty ? 0f : targetRegion.Width * targetRegion.Height;
        if (saliency.CoverageRatio < 0.2f && dominantCoverage < 0.24f)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_DeadSpace")));
        }
    }

    private void AnalyzeBalance(NormalizedRect targetRegion, VisualSaliencySummary saliency, ICollection<VisualObservation> observations)
    {
        var centroid = saliency.Centroid;
        // Exactly one of the three balance notes is always added, judged only by the centroid's X.
        if (centroid.X <= 0.35f)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_BalanceLeft")));
        }
        else if (centroid.X >= 0.65f)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_BalanceRight")));
        }
        else
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Composition_BalanceCentered")));
        }
    }

    private void AnalyzeHorizon(Mat grayImage, ICollection<VisualObservation> observations)
    {
        using var edges = new Mat();
        // Edge detection feeds the probabilistic Hough transform. Segments must be at least a
        // quarter of the width long, and gaps of up to 20 pixels are bridged.
        Cv2.Canny(grayImage, edges, 60, 180);
        var lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180, 60, grayImage.Width * 0.25, 20);
        if (lines.Length == 0)
        {
            return;
        }

        var weightedAngles = new List<(double angle, double weight)>();
        foreach (var line in lines)
        {
            var dx = line.P2.X - line.P1.X;
            var dy = line.P2.Y - line.P1.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < grayImage.Width * 0.18)
            {
                continue;
            }

            // Converts the segment angle to degrees and keeps only near-horizontal segments,
            // within ±20 degrees.
            var angle = Math.Atan2(dy, dx) * 180 / Math.PI;
            if (Math.Abs(angle) > 20)
            {
                continue;
            }

            weightedAngles.Add((angle, length));
        }

        if (weightedAngles.Count == 0)
        {
            return;
        }

        var totalWeight = weightedAngles.Sum(item => item.weight);
        // Takes the mean angle weighted by segment length, and Max(1, …) guards the division.
        // Example: 3° at length 300 and -1° at length 100 give 800/400 = 2.0°, which is below 2.5,
        // so no tilt warning.
        var meanAngle = weightedAngles.Sum(item => item.angle * item.weight) / Math.Max(1, totalWeight);
        if (Math.Abs(meanAngle) >= 2.5)
        {
            // The warning reports the absolute tilt with one decimal, formatted in the current UI
            // culture.
            observations.Add(Warning(_localizationService.GetString(
                "VisualAnalysis_Observation_Composition_HorizonTilt",
                Math.Abs(meanAngle).ToString("0.0", _localizationService.CurrentUICulture))));
        }
    }

    /// <summary>
    /// Wraps a localized message as an informational observation.
    /// </summary>
    private static VisualObservation Info(string message)
    {
        return new VisualObservation
        {
            Severity = VisualObservationSeverity.Info,
            Message = message
        };
    }

    /// <summary>
    /// Wraps a localized message as a warning observation.
    /// </summary>
    private static VisualObservation Warning(string message)
    {
        return new VisualObservation
        {
            Severity = VisualObservationSeverity.Warning,
            Message = message
        };
    }

    /// <summary>
    /// Euclidean distance between two points in normalized frame space.
    /// </summary>
    private static float Distance(float x1, float y1, float x2, float y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
