using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// AI-assisted astro quality interface. Disabled state returns no algorithm weights and
/// never affects deterministic routing.
/// </summary>
public interface IAstroAiAssessmentService
{
    /// <summary>
    /// When disabled, assessments contribute no weights and deterministic routing is unchanged.
    /// </summary>
    AstroAiStatus Status { get; }
    AstroAiInputScope InputScope { get; }
    /// <summary>
    /// Samples form a width by height grid that may be downscaled from the source dimensions;
    /// returns null when no assessment is produced.
    /// </summary>
    Task<AstroAiAssessment?> AssessAsync(
        ReadOnlyMemory<float> samples,
        int width,
        int height,
        int sourceWidth,
        int sourceHeight,
        AstroSessionNoise? session = null,
        CancellationToken ct = default);
}
