/*
 * Retouch stages; Completed is numbered below DetectingCandidates and Finalizing.
 */
namespace SytaRio.Core.Models;

public enum PortraitRetouchStage
{
    PreparingPreview,
    DetectingFace,
    Completed,
    DetectingCandidates,
    ScoringConfidence,
    Finalizing,
    SavingAnalysis,
}
