/*
 * Holds per-side trim limits and a confidence floor, and clamps all three values into range on
 * every JSON read and write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.VisualIntelligence;

public sealed record EdgeArtifactTrimSettings
{
    public const int MaximumPixelLimit = 512;
    public const double MaximumPercentLimit = 20.0;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false
    };

    public static EdgeArtifactTrimSettings Default { get; } = new();

    public int MaxTrimPixelsPerSide { get; init; } = 32;

    public double MaxTrimPercentPerSide { get; init; } = 2.0;

    public double MinimumConfidence { get; init; } = 0.6;

    public EdgeArtifactTrimSettings Normalized()
    {
        return this with
        {
            MaxTrimPixelsPerSide = Math.Clamp(MaxTrimPixelsPerSide, 0, MaximumPixelLimit),
            MaxTrimPercentPerSide = Math.Clamp(MaxTrimPercentPerSide, 0.0, MaximumPercentLimit),
            MinimumConfidence = Math.Clamp(MinimumConfidence, 0.0, 1.0)
        };
    }

    /// <summary>
    /// The limit is the smaller of the pixel cap and the floored percentage of this side. With
    /// defaults, a 1000 px side gives floor(20.0) = 20, while a 4000 px side gives 80, which is
    /// capped to 32. Nothing is clamped here, so Max(0, …) keeps a negative setting from giving a
    /// negative limit.
    /// </summary>
    public int ResolveLimitPixels(int sideLengthPixels)
    {
        if (sideLengthPixels <= 0) return 0;
        var percentageLimit = (int)Math.Floor(sideLengthPixels * MaxTrimPercentPerSide / 100.0);
        return Math.Max(0, Math.Min(MaxTrimPixelsPerSide, percentageLimit));
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(Normalized(), JsonOptions);
    }

    public static EdgeArtifactTrimSettings FromJson(string? json)
    {
        // Blank input, a JSON null literal and malformed JSON all yield Default.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            return (JsonSerializer.Deserialize<EdgeArtifactTrimSettings>(json, JsonOptions) ?? Default).Normalized();
        }
        catch (JsonException)
        {
            return Default;
        }
    }
}
