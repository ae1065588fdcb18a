using SytaRio.Services.VisualIntelligence;
using Xunit;

namespace SytaRio.Tests.Analysis;

/// <summary>The audition weights each content kind resolves to.</summary>
public sealed class ScoringPolicyTests
{
    [Fact]
    public void Pixel_art_is_scored_with_the_drawn_content_weights()
    {
        Assert.Equal(ScoringPolicy.Resolve(ImageContentKind.LineArt), ScoringPolicy.Resolve(ImageContentKind.Pixel));
    }
}
