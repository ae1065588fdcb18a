/*
 * Holds vision facts parsed from a response; unset, it reports an empty facts object, "Unparsed"
 * strategy and empty raw text.
 */
using System.Text.Json;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class VisionFactsNormalizationResult
{
    public bool ParsedStructuredOutput { get; init; }

    public AttributionVisionFacts Facts { get; init; } = new();

    public string ParseStrategy { get; init; } = "Unparsed";

    public string RawResponse { get; init; } = string.Empty;
}
