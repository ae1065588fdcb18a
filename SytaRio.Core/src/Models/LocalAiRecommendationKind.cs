/*
 * Recommendation kinds; Recommended is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum LocalAiRecommendationKind
{
    Recommended,
    Alternative,
    NotRecommended,
}
