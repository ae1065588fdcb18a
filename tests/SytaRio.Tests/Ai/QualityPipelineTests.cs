/*
 * Builds the quality pipeline from its concrete keyword and metadata analyzers, confidence
 * scoring, weak-result detection and explainability services. It feeds the pipeline metadata whose
 * title starts with a "Title:" label. It then checks that the result is flagged weak and its level
 * is held at Risky.
 */
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Ai;

/// <summary>
/// The quality pipeline as the executor runs it: what the analyzers report is what the weak-result
/// detection and the final level read.
/// </summary>
public sealed class QualityPipelineTests
{
    [Fact]
    public async Task A_title_leaking_its_label_makes_the_result_weak_and_caps_its_level()
    {
        var pipeline = new AiQualityPipelineService(new KeywordQualityAnalyzer(), new MetadataQualityAnalyzer(),
            new ConfidenceScoringService(), new WeakResultDetectionService(), new ExplainabilityService());
        // Each of the 24 words gets a score of 0.8 with high confidence, and the target count
        // equals their number. That leaves the "Title:" prefix as the one flawed input the
        // assertions hinge on.
        string[] words = ["fox", "snow", "meadow", "dawn", "wildlife", "winter", "animal", "red", "fur", "cold", "nature", "mammal",
            "frost", "field", "morning", "light", "hunting", "tail", "predator", "wild", "forest", "landscape", "season", "outdoors"];
        var request = new QualityAnalysisRequest
        {
            Metadata = new FinalMetadata
            {
                Title = "Title: Red fox crossing a snowy meadow at dawn",
                Headline = "Red fox hunting in fresh winter snow",
                Description = "A red fox walks across a snowy meadow in soft dawn light, its thick winter fur glowing against the frost.",
                Keywords = [.. words],
            },
            Keywords = [.. words.Select(word => new KeywordScore { Keyword = word, ClipScore = 0.8f, FinalScore = 0.8f, ConfidenceLevel = ConfidenceLevel.High })],
            TargetKeywordCount = words.Length,
        };

        // The keyword scores and the final metadata both come from the same word list, so the two
        // views of the keywords agree.
        var result = await pipeline.AnalyzeAsync(request);

        Assert.True(result.IsWeakResult);
        Assert.Equal(QualityLevel.Risky, result.QualityLevel);
    }
}
