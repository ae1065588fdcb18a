/*
 * Formats a content analysis and an upscale strategy decision as a multi-line report with one
 * "Label: value" line per item. Numbers use two decimals in the invariant culture, so the output
 * is the same in every locale, and flags print as Yes or No.
 */
using System.Globalization;

namespace SytaRio.Services.VisualIntelligence;

public static class UpscaleDiagnosticsSummary
{
    public static string Build(
        ImageContentAnalysisResult analysis,
        UpscaleStrategyDecision decision)
    {
        // Analysis metrics come first, followed by the decision's profile and flags, in a fixed
        // order.
        var lines = new List<string>
        {
            $"Content: {analysis.PrimaryContentKind} ({analysis.ContentKindConfidence.ToString("0.00", CultureInfo.InvariantCulture)})",
            $"Sharpness: {F(analysis.GlobalSharpness)}",
            $"Defocus: {F(analysis.GlobalDefocusLevel)}",
            $"Motion blur: {F(analysis.GlobalMotionBlurLevel)}",
            $"Noise: {F(analysis.GlobalNoiseLevel)} (luma {F(analysis.LumaNoiseLevel)}, chroma {F(analysis.ChromaNoiseLevel)})",
            $"JPEG artifacts: {F(analysis.GlobalJpegArtifactLevel)} (blockiness {F(analysis.BlockinessLevel)}, ringing {F(analysis.RingingLevel)})",
            $"Existing oversharpen: {F(analysis.ExistingOversharpenLevel)}",
            $"Flat regions: {F(analysis.FlatRegionRatio)}",
            $"Dynamic range: {F(analysis.DynamicRangeEstimate)}",
            $"Low-resolution risk: {F(analysis.LowResolutionRisk)}",
            $"Upscale suitability: {F(analysis.UpscaleSuitabilityScore)}",
            $"Recommended profile: {decision.SelectedProfile}",
            $"Preserve natural blur: {B(decision.PreserveNaturalBlur)}",
            $"Artifact protection: {B(decision.EnableArtifactProtection)}",
            $"Denoise protection: {B(decision.EnableDenoiseProtection)}",
            $"Allow additional sharpening: {B(decision.AllowAdditionalSharpening)}"
        };

        // Uses the platform newline, so lines are separated by \r\n on Windows and \n elsewhere,
        // with no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A null metric prints as 0.00, and 0.456 prints as 0.46.
    /// </summary>
    internal static string F(double? v) =>
        (v ?? 0.0).ToString("0.00", CultureInfo.InvariantCulture);

    internal static string B(bool b) => b ? "Yes" : "No";
}
