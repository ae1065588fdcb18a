/*
 * Holds the outcome of normalizing an AI response into an attribution metadata draft: the draft,
 * parse strategy, confidence, repair steps and raw text, fixed once object initialization ends.
 */
using System.Text.Json;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class AiMetadataNormalizationResult
{
    public bool ParsedStructuredOutput { get; init; }

    public AttributionMetadataDraft Draft { get; init; } = new();

    public string ParseStrategy { get; init; } = "Unparsed";

    public double ConfidenceScore { get; init; }

    public IReadOnlyList<string> RepairActions { get; init; } = [];

    public bool UsedFallbackRepair { get; init; }

    public string RawResponse { get; init; } = string.Empty;
}
