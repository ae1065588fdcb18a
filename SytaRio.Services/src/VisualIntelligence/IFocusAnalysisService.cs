/*
 * Contract for asynchronous focus analysis of a prepared image, built on earlier subject, face and
 * saliency results; primarySubject may be null.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public interface IFocusAnalysisService
{
    Task<FocusAnalysisResult> AnalyzeAsync(
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        IReadOnlyList<VisualDetectedSubject> subjects,
        IReadOnlyList<VisualDetectedFace> faces,
        VisualSaliencySummary saliency,
        CancellationToken ct = default);
}
