using System;
using System.Collections.Generic;

namespace SytaRio.Core.Models;

/// <summary>
/// Canonical AI provider family identifiers.
/// </summary>
public static class AiProviderKinds
{
    public const string OpenAi = "openai";
    public const string OpenAiCompatible = "openai-compatible";
    public const string AzureOpenAi = "azure-openai";

    /// <summary>
    /// Trims and lowercases the kind. Null, blank or unknown kinds all map to OpenAi, so the result
    /// is always one of the three constants.
    /// </summary>
    public static string Normalize(string? providerKind)
        => providerKind?.Trim().ToLowerInvariant() switch
        {
            OpenAi => OpenAi,
            OpenAiCompatible => OpenAiCompatible,
            AzureOpenAi => AzureOpenAi,
            _ => OpenAi
        };

    /// <summary>
    /// Unknown kinds display as "OpenAI" because Normalize maps them to OpenAi first.
    /// </summary>
    public static string GetDisplayName(string? providerKind)
        => Normalize(providerKind) switch
        {
            OpenAi => "OpenAI",
            OpenAiCompatible => "OpenAI-compatible",
            AzureOpenAi => "Azure OpenAI",
            _ => "OpenAI"
        };

    /// <summary>
    /// Only the OpenAI kind has a built-in endpoint. Compatible and Azure kinds return null.
    /// </summary>
    public static string? GetDefaultBaseUrl(string? providerKind)
        => Normalize(providerKind) switch
        {
            OpenAi => "https://api.openai.com/v1",
            _ => null
        };
}

/// <summary>
/// Defines one saved AI connection profile.
/// </summary>
public sealed class AiProviderProfileSettings
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens). An
    /// initialiser that sets the id replaces it.
    /// </summary>
    public string ProfileId { get; init; } = Guid.NewGuid().ToString("N");

    public string DisplayName { get; init; } = "OpenAI";

    /// <summary>
    /// Not normalised on assignment. Pass it through AiProviderKinds.Normalize before comparing it
    /// against the constants.
    /// </summary>
    public string ProviderKind { get; init; } = AiProviderKinds.OpenAi;

    public string? BaseUrl { get; init; }

    public string? ApiKey { get; init; }

    public string? DefaultModel { get; init; }

    public string? Organization { get; init; }

    public string? Project { get; init; }

    public bool IsEnabled { get; init; } = true;
}

/// <summary>
/// Defines the AI access settings: the saved profiles and the default one.
/// </summary>
public sealed class AiAccessSettings
{
    /// <summary>
    /// Nothing in this type ties this id to an entry in Profiles.
    /// </summary>
    public string? DefaultProfileId { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so it enumerates without a null check unless
    /// null is assigned.
    /// </summary>
    public IReadOnlyList<AiProviderProfileSettings> Profiles { get; init; } =
        Array.Empty<AiProviderProfileSettings>();
}

/// <summary>
/// Describes one queued AI job that may contain one or more image proposals.
/// </summary>
public sealed class AiJobRequest
{
    public AiJobType JobType { get; init; }

    public string? UserHint { get; init; }

    public string? StyleId { get; init; }

    public AiMode Mode { get; init; }

    public IReadOnlyList<AttributionSourceFile> Images { get; init; } = Array.Empty<AttributionSourceFile>();

    /// <summary>
    /// An initialiser that omits them gets 40 targets and moderation switched on.
    /// </summary>
    public int TargetCount { get; init; } = 40;

    public bool RequiresModeration { get; init; } = true;

    public AttributionPromptSettings PromptSettings { get; init; } = new();

    public AttributionExecutionSettings ExecutionSettings { get; init; } = new();
}

/// <summary>
/// Captures the current status of one AI job for debugging and UI tracking.
/// </summary>
public sealed class AiJobInfo
{
    /// <summary>
    /// Marked required, so every object initialiser must set JobId.
    /// </summary>
    public required Guid JobId { get; init; }

    public AiJobType JobType { get; init; }

    public AiJobState State { get; init; }

    public DateTime CreatedUtc { get; init; }

    public DateTime? StartedUtc { get; init; }

    public DateTime? CompletedUtc { get; init; }

    public string? ErrorMessage { get; init; }

    public int TargetCount { get; init; }

    public bool RequiresModeration { get; init; }

    public string? UserHint { get; init; }

    public string? StyleId { get; init; }

    public AiMode Mode { get; init; }

    public int ImageCount { get; init; }
}

/// <summary>
/// Captures execution status for one image within an AI job.
/// </summary>
public sealed class AiJobImageInfo
{
    public required Guid JobId { get; init; }

    public required Guid FileId { get; init; }

    public string RelativePath { get; init; } = string.Empty;

    public AiJobState State { get; init; }
}

/// <summary>
/// Wraps the reusable attribution result plus the source file identity.
/// </summary>
public sealed class AiJobResult
{
    public required Guid JobId { get; init; }

    public required Guid FileId { get; init; }

    public string RelativePath { get; init; } = string.Empty;

    public FinalMetadata MetadataResult { get; init; } = new();

    public IReadOnlyList<KeywordScore> FinalKeywords { get; init; } = Array.Empty<KeywordScore>();

    /// <summary>
    /// Defaults to Medium when no confidence is assigned.
    /// </summary>
    public ConfidenceLevel Confidence { get; init; } = ConfidenceLevel.Medium;

    public MetadataQualityResult? QualityResult { get; init; }

    public bool RequiresReview { get; init; }
}
