/*
 * Immutable record of one categorized rectangle in pixel coordinates, with a numeric signal value.
 */
namespace SytaRio.Services.VisualIntelligence;

public sealed record PatchRegion(
    PatchCategory Category,
    int X,
    int Y,
    int Width,
    int Height,
    double Signal);
