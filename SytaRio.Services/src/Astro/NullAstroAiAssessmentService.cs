using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

/// <summary>
/// The assessment service before the ONNX model is wired: reports the model as not installed
/// and declines to assess.
/// </summary>
public sealed class NullAstroAiAssessmentService : IAstroAiAssessmentService
{
    public AstroAiStatus Status => AstroAiStatus.NotInstalled;

    /// <summary>
    /// The scope is declared even though no assessment is produced, so callers that gather input by
    /// scope still see a fixed answer.
    /// </summary>
    public AstroAiInputScope InputScope => AstroAiInputScope.RawRggb;

    /// <summary>
    /// Always completes synchronously with null, whatever samples or dimensions are passed.
    /// </summary>
    public Task<AstroAiAssessment?> AssessAsync(
        ReadOnlyMemory<float> samples,
        int width,
        int height,
        int sourceWidth,
        int sourceHeight,
        AstroSessionNoise? session = null,
        CancellationToken ct = default) =>
        Task.FromResult<AstroAiAssessment?>(null);
}
