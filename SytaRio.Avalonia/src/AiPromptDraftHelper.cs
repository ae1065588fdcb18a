/*
 * Builds and prunes stored AI metadata drafts so that a draft is returned only while it holds
 * something worth keeping: result values, an error, or a non-blank prompt hint. WithPromptHints
 * rebuilds a draft with new hints, and ClearGeneratedStatePreservingPrompt drops generated output.
 * Both pass their result through ShouldPersist and return null when nothing would remain. Hints
 * are trimmed, and blank ones become null, before they are stored or checked.
 */
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia;

internal static class AiPromptDraftHelper
{
    public static StoredAiMetadataDraft? WithPromptHints(
        StoredAiMetadataDraft? existingDraft,
        string? placeHint,
        string? objectHint,
        string? promptHint)
    {
        // With no existing draft, the prompt settings come from a fresh prompt's defaults, and the
        // version falls back to 4 below.
        var existingPrompt = existingDraft?.Prompt ?? new StoredAiMetadataPrompt();
        // A new prompt object is built instead of editing the existing one. Every field except the
        // three hints is carried over.
        var draft = new StoredAiMetadataDraft
        {
            Version = existingDraft?.Version ?? 4,
            Prompt = new StoredAiMetadataPrompt
            {
                KeywordsCount = existingPrompt.KeywordsCount,
                MaxTokens = existingPrompt.MaxTokens,
                ModelRetryRequests = existingPrompt.ModelRetryRequests,
                KeywordTopUpRequests = existingPrompt.KeywordTopUpRequests,
                SingleWordKeywordsOnly = existingPrompt.SingleWordKeywordsOnly,
                AiMode = existingPrompt.AiMode,
                PlaceHint = NormalizeHint(placeHint),
                ObjectHint = NormalizeHint(objectHint),
                PromptHint = NormalizeHint(promptHint)
            },
            Result = existingDraft?.Result ?? new AttributionMetadataDraft(),
            RawRequest = existingDraft?.RawRequest ?? string.Empty,
            RawResponse = existingDraft?.RawResponse ?? string.Empty,
            ParsedStructuredOutput = existingDraft?.ParsedStructuredOutput ?? false,
            GeneratedAtUtc = existingDraft?.GeneratedAtUtc ?? DateTime.UtcNow,
            ErrorMessage = existingDraft?.ErrorMessage,
            ErrorOccurredAtUtc = existingDraft?.ErrorOccurredAtUtc
        };

        // If only blank hints are passed and the result has no values and no error, null is
        // returned instead of an empty draft.
        return ShouldPersist(draft) ? draft : null;
    }

    public static StoredAiMetadataDraft? ClearGeneratedStatePreservingPrompt(StoredAiMetadataDraft? draft)
    {
        if (draft is null)
        {
            return null;
        }

        // Version, prompt and GeneratedAtUtc are kept. Result, raw text, the parse flag and the
        // error are reset.
        var cleared = new StoredAiMetadataDraft
        {
            Version = draft.Version,
            Prompt = draft.Prompt,
            Result = new AttributionMetadataDraft(),
            RawRequest = string.Empty,
            RawResponse = string.Empty,
            ParsedStructuredOutput = false,
            GeneratedAtUtc = draft.GeneratedAtUtc,
            ErrorMessage = null,
            ErrorOccurredAtUtc = null
        };

        // Returns null when ShouldPersist finds nothing left to keep after the reset.
        return ShouldPersist(cleared) ? cleared : null;
    }

    public static bool HasPromptHints(StoredAiMetadataDraft? draft)
    {
        return draft is not null && HasPromptHints(draft.Prompt);
    }

    /// <summary>
    /// A null prompt gives false, and whitespace-only hints count as absent.
    /// </summary>
    public static bool HasPromptHints(StoredAiMetadataPrompt? prompt)
    {
        return NormalizeHint(prompt?.PlaceHint) is not null
            || NormalizeHint(prompt?.ObjectHint) is not null
            || NormalizeHint(prompt?.PromptHint) is not null;
    }

    private static bool ShouldPersist(StoredAiMetadataDraft draft)
        => draft.Result.HasAnyValues
           || draft.HasError
           || HasPromptHints(draft.Prompt);

    /// <summary>
    /// For example, " beach " becomes "beach", while "   " becomes null.
    /// </summary>
    private static string? NormalizeHint(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
