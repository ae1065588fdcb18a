/*
 * Search stages; Finished is numbered below SimilarityCandidates and VisualComparisons.
 */
namespace SytaRio.Core.Models;

public enum DuplicateImageSearchStage
{
    Reading,
    ExactDuplicates,
    Finished,
    SimilarityCandidates,
    VisualComparisons,
}
