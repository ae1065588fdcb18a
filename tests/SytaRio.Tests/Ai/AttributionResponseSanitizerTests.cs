/*
 * Checks that one normaliser, built over a JSON extractor, turns differently shaped model replies
 * into the same draft of title, description and keywords, and reports the parse strategy and
 * repair actions it used. Each test passes a literal reply and the shared settings to
 * NormalizeMetadataResponse and asserts on the draft, ParseStrategy, RepairActions or the
 * structured-output flag; one test also runs the draft through the recovery engine. The normaliser
 * is an instance field, and xUnit builds a new test class instance for each case, so no normaliser
 * state carries from one test to the next.
 */
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Ai;

/// <summary>The rules the normaliser and the self-healing sanitizer apply to a model's reply.</summary>
public sealed class AttributionResponseSanitizerTests
{
    /// <summary>
    /// Shared by every test and never changed; only KeywordsCount is set, so every other setting
    /// keeps its default.
    /// </summary>
    private static readonly AttributionPromptSettings Settings = new() { KeywordsCount = 10 };
    private readonly AiAttributionResponseNormalizer _normalizer = new(new AiJsonExtractor());

    /// <summary>
    /// Two sentences; the first has 15 words, which is what the missing-title test expects to be
    /// cut down when a title is rebuilt from it.
    /// </summary>
    private const string Description =
        "A red fishing boat rests on calm water in a quiet northern harbour at sunrise. Mist drifts over the wooden pier behind it.";

    /// <summary>
    /// The strategy argument is an expected prefix, so a reported strategy with extra text after it
    /// still passes.
    /// </summary>
    [Theory]
    // Prose and a code fence around the JSON: the first complete object is taken (braces inside strings don't end it).
    [InlineData("Sure! Here is the metadata:\n```json\n{\"title\": \"Red fishing boat {at} dawn harbour\", \"description\": \"" + Description + "\", \"keywords\": [\"boat\", \"harbour\", \"sunrise\", \"fishing\", \"water\"]}\n```\nHope it helps.", "WrappedJson")]
    // The whole reply is a JSON object.
    [InlineData("{\"Title\": \"Red fishing boat {at} dawn harbour\", \"Caption\": \"" + Description + "\", \"Tags\": \"boat, harbour, sunrise, fishing, water\"}", "DirectJson")]
    // No JSON at all: labelled lines are read.
    [InlineData("Title: Red fishing boat {at} dawn harbour\nDescription: " + Description + "\nKeywords: boat, harbour, sunrise, fishing, water", "HeuristicText")]
    public void Reply_shapes_yield_the_same_fields(string reply, string strategy)
    {
        var result = _normalizer.NormalizeMetadataResponse(reply, Settings);

        Assert.StartsWith(strategy, result.ParseStrategy);
        // The braces in "{at}" must come through unchanged in all three shapes, including the
        // labelled-line text, where no JSON parsing happens.
        Assert.Equal("Red fishing boat {at} dawn harbour", result.Draft.Title);
        Assert.StartsWith("A red fishing boat rests on calm water", result.Draft.Description);
        // In the DirectJson case the keywords arrive as one comma-separated "Tags" string and the
        // description as "Caption", so these checks also show that those keys are mapped and the
        // string is split.
        Assert.Contains("harbour", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
        Assert.Contains("sunrise", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void Missing_title_is_rebuilt_from_the_first_sentence_of_the_description()
    {
        // The title is present but empty, and only two keywords are given.
        var reply = "{\"title\": \"\", \"description\": \"" + Description + "\", \"keywords\": [\"boat\", \"harbour\"]}";

        var result = _normalizer.NormalizeMetadataResponse(reply, Settings);

        // The repair is matched by its exact text, full stop included.
        Assert.Contains("Rebuilt Title.", result.RepairActions);
        Assert.StartsWith("A red fishing boat rests on calm water", result.Draft.Title);
        // The source sentence has 15 words, so a title that passes here has been shortened to ten
        // words or fewer, counted by splitting on spaces.
        Assert.True(result.Draft.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 10);
        // The reply names no categories, yet the normalised draft must have some.
        Assert.NotEmpty(result.Draft.SupplementalCategories);
    }

    [Fact]
    public void Leaked_schema_words_are_not_kept_as_keywords()
    {
        // "json", "keywords" and "title" are words from the requested reply format; only "boat"
        // and "harbour" describe the image.
        var reply = "{\"title\": \"Red fishing boat at dawn harbour\", \"description\": \"" + Description +
                    "\", \"keywords\": [\"boat\", \"json\", \"keywords\", \"title\", \"harbour\"]}";

        var result = _normalizer.NormalizeMetadataResponse(reply, Settings);

        Assert.Contains("boat", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
        Assert.DoesNotContain("json", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
        Assert.DoesNotContain("keywords", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
        Assert.DoesNotContain("title", result.Draft.Keywords, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void A_title_with_an_apostrophe_is_kept_through_normalising_and_recovery()
    {
        var reply = "{\"title\": \"The fisherman's red boat at dawn\", \"description\": \"" + Description +
                    "\", \"keywords\": [\"boat\", \"harbour\", \"sunrise\", \"fishing\", \"water\"]}";

        var normalized = _normalizer.NormalizeMetadataResponse(reply, Settings);
        // The recovery engine gets the normalised draft and the same settings, so the apostrophe
        // has to survive both stages.
        var recovered = new AttributionRecoveryEngine(new KeywordSanitizer()).Recover(normalized.Draft, Settings);

        Assert.Equal("The fisherman's red boat at dawn", recovered.Draft.Title);
    }

    [Fact]
    public void Children_on_a_lawn_are_human_interest_not_law()
    {
        // "lawn" begins with "law", so any match on part of a word would push this reply toward a
        // law category.
        var reply = "{\"title\": \"Two children playing on a green lawn\", \"description\": " +
                    "\"Two children play barefoot on a green lawn behind the house in warm afternoon sun.\", " +
                    "\"keywords\": [\"children\", \"lawn\", \"summer\", \"grass\", \"play\"]}";

        var result = _normalizer.NormalizeMetadataResponse(reply, Settings);

        Assert.Equal("HUM", result.Draft.PrimaryCategory);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   \n  ")]
    public void Empty_reply_is_not_repaired(string reply)
    {
        // Whitespace-only text counts as empty, just as the empty string does.
        var result = _normalizer.NormalizeMetadataResponse(reply, Settings);

        Assert.Equal("EmptyResponse", result.ParseStrategy);
        Assert.False(result.ParsedStructuredOutput);
        // No repair runs on an empty reply, so no title is rebuilt from nothing.
        Assert.Empty(result.RepairActions);
    }
}
