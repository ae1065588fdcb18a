/*
 * Detects nothing: every call returns an empty region list, whatever the size, maps or content
 * kind.
 */
namespace SytaRio.Services.VisualIntelligence;

public sealed class NullSpecialRegionProvider : ISpecialRegionProvider
{
    public IReadOnlyList<SpecialRegion> Detect(int sourceWidth, int sourceHeight, LocalImageAnalysisMaps? maps, ImageContentKind kind) => Array.Empty<SpecialRegion>();
}
