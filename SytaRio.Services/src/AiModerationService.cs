/*
 * Runs the moderation step for queued AI metadata items, using AttributionQueueStore for state and
 * AttributionApplyService to write metadata. It lists items awaiting review and lets a caller
 * approve, reject, requeue or apply a single item. Each single-item action finds the item by
 * scanning its job's items for the file id, and throws InvalidOperationException if none matches.
 * Approve and Apply pick their draft through ResolveDraft, which prefers caller edits, then the
 * stored draft, then the AI result. Apply writes the outcome status and message back to the item,
 * and records an entitlement denial as Failed rather than letting it escape.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

internal sealed class AiModerationService : IAiModerationService
{
    private readonly AttributionQueueStore _store;
    private readonly AttributionApplyService _applyService;
    private readonly ILogger<AiModerationService> _logger;

    public AiModerationService(
        AttributionQueueStore store,
        AttributionApplyService applyService,
        ILogger<AiModerationService> logger)
    {
        _store = store;
        _applyService = applyService;
        _logger = logger;
    }

    /// <summary>
    /// Makes one GetItemsAsync call per selected job. The result is flattened across jobs, in the
    /// order the store returns jobs and items.
    /// </summary>
    public async Task<IReadOnlyList<AiJobResult>> GetPendingResultsAsync(CancellationToken ct = default)
    {
        var jobs = await _store.GetJobsAsync(ct).ConfigureAwait(false);
        var pendingResults = new List<AiJobResult>();

        // A job is scanned if it has any items needing review, or if it is in AwaitingModeration status with a
        // count of zero, so a stale counter cannot hide its items.
        foreach (var job in jobs.Where(job => job.NeedsReviewItems > 0 || job.Status == AttributionJobStatus.AwaitingModeration))
        {
            var items = await _store.GetItemsAsync(job.JobId, ct).ConfigureAwait(false);
            // Paused items are listed next to NeedsReview ones. Items with neither an AI result
            // nor a stored draft map to null and are dropped here.
            pendingResults.AddRange(items
                .Where(item => item.Status is AttributionItemStatus.NeedsReview or AttributionItemStatus.PausedDueToBalance)
                .Select(MapPendingResult)
                .Where(result => result is not null)
                .Select(result => result!));
        }

        return pendingResults;
    }

    public async Task ApproveAsync(
        Guid jobId,
        Guid fileId,
        FinalMetadata? editedMetadata = null,
        CancellationToken ct = default)
    {
        // No status check happens here; the item's current status is handed to the store
        // unchanged.
        var item = await FindItemAsync(jobId, fileId, ct).ConfigureAwait(false);
        var draft = ResolveDraft(item, editedMetadata);
        await _store.ApproveItemAsync(item.ItemId, draft, ct).ConfigureAwait(false);
    }

    public async Task RejectAsync(
        Guid jobId,
        Guid fileId,
        string? reason = null,
        CancellationToken ct = default)
    {
        var item = await FindItemAsync(jobId, fileId, ct).ConfigureAwait(false);
        // The reason may be null and is passed to the store as given.
        await _store.RejectItemAsync(item.ItemId, reason, ct).ConfigureAwait(false);
    }

    public async Task RegenerateAsync(Guid jobId, Guid fileId, CancellationToken ct = default)
    {
        var item = await FindItemAsync(jobId, fileId, ct).ConfigureAwait(false);
        // Regenerating only puts the item back to Pending. The old draft and result are not cleared
        // by this call.
        await _store.SetItemStatusAsync(item.ItemId, AttributionItemStatus.Pending, ct: ct).ConfigureAwait(false);
    }

    public async Task ApplyAsync(
        Guid jobId,
        Guid fileId,
        FinalMetadata? editedMetadata = null,
        CancellationToken ct = default)
    {
        // The job is loaded first because its Settings go to the apply service. A missing job
        // throws before the item is looked up.
        var job = await _store.GetJobAsync(jobId, ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException($"Queued AI job '{jobId}' was not found.");
        var item = await FindItemAsync(jobId, fileId, ct).ConfigureAwait(false);
        // The draft is resolved once so that the approval, the apply call and the final status
        // write all use the same metadata.
        var draft = ResolveDraft(item, editedMetadata);

        // A paused item is approved with the draft first, so it goes through the same approval as
        // NeedsReview items before being applied.
        if (item.Status == AttributionItemStatus.PausedDueToBalance)
        {
            await _store.ApproveItemAsync(item.ItemId, draft, ct).ConfigureAwait(false);
        }

        AttributionApplyOutcome outcome;
        // Only an entitlement denial is caught. Any other exception leaves this method before the
        // status write, though a paused item will already have been approved above.
        try
        {
            outcome = await _applyService.ApplyAsync(item, draft, job.Settings, ct).ConfigureAwait(false);
        }
        catch (AiTaggingEntitlementDeniedException exception)
        {
            outcome = new AttributionApplyOutcome
            {
                FinalStatus = AttributionItemStatus.Failed,
                Message = exception.Message
            };
        }

        // The status write comes after applying so that it records the actual outcome, including
        // the denial message when the apply call failed.
        await _store.SetItemStatusAsync(item.ItemId, outcome.FinalStatus, draft, outcome.Message, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Applied moderated AI metadata for item {ItemId}. FilePath={FilePath} FinalStatus={FinalStatus}",
            item.ItemId,
            item.FilePath,
            outcome.FinalStatus);
    }

    /// <summary>
    /// Matches on FileId, not ItemId, after loading every item of the job; if two items share a
    /// file id, the first one returned wins.
    /// </summary>
    private async Task<AttributionItemRecord> FindItemAsync(Guid jobId, Guid fileId, CancellationToken ct)
    {
        var items = await _store.GetItemsAsync(jobId, ct).ConfigureAwait(false);
        return items.FirstOrDefault(item => item.FileId == fileId)
               ?? throw new InvalidOperationException($"Queued AI item '{fileId}' was not found in job '{jobId}'.");
    }

    /// <summary>
    /// Priority is caller edits, then the stored Result draft, then the AI result. Edits and the AI
    /// result are copied field by field into a new draft, while a stored Result is returned as the
    /// same instance.
    /// </summary>
    private static AttributionMetadataDraft ResolveDraft(AttributionItemRecord item, FinalMetadata? editedMetadata)
    {
        if (editedMetadata is not null)
        {
            return new AttributionMetadataDraft
            {
                Title = editedMetadata.Title,
                Headline = editedMetadata.Headline,
                Description = editedMetadata.Description,
                PrimaryCategory = editedMetadata.PrimaryCategory,
                SupplementalCategories = editedMetadata.SupplementalCategories,
                Keywords = editedMetadata.Keywords
            };
        }

        if (item.Result is not null)
        {
            return item.Result;
        }

        if (item.AiResult is not null)
        {
            return new AttributionMetadataDraft
            {
                Title = item.AiResult.MetadataResult.Title,
                Headline = item.AiResult.MetadataResult.Headline,
                Description = item.AiResult.MetadataResult.Description,
                PrimaryCategory = item.AiResult.MetadataResult.PrimaryCategory,
                SupplementalCategories = item.AiResult.MetadataResult.SupplementalCategories,
                Keywords = item.AiResult.MetadataResult.Keywords
            };
        }

        // Reached only when there are no edits and the item has neither a stored draft nor an AI
        // result.
        throw new InvalidOperationException("No moderated draft is available for this queue item.");
    }

    /// <summary>
    /// The order here is the reverse of ResolveDraft: an AI result is shown in preference to a
    /// stored draft. Null is returned only when both are missing.
    /// </summary>
    private static AiJobResult? MapPendingResult(AttributionItemRecord item)
    {
        if (item.AiResult is not null)
        {
            return new AiJobResult
            {
                JobId = item.JobId,
                FileId = item.FileId,
                RelativePath = item.RelativePath,
                MetadataResult = item.AiResult.MetadataResult,
                FinalKeywords = item.AiResult.FinalKeywords,
                Confidence = item.AiResult.Confidence,
                QualityResult = item.AiResult.QualityResult,
                RequiresReview = true
            };
        }

        if (item.Result is null)
        {
            return null;
        }

        // With only a stored draft, each keyword becomes an accepted KeywordScore with score 0 and
        // the item's confidence, defaulting to Medium. No quality result is available in this
        // case.
        return new AiJobResult
        {
            JobId = item.JobId,
            FileId = item.FileId,
            RelativePath = item.RelativePath,
            MetadataResult = new FinalMetadata
            {
                Title = item.Result.Title,
                Headline = item.Result.Headline,
                Description = item.Result.Description,
                PrimaryCategory = item.Result.PrimaryCategory,
                SupplementalCategories = item.Result.SupplementalCategories,
                Keywords = item.Result.Keywords
            },
            FinalKeywords = item.Result.Keywords.Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                FinalScore = 0f,
                ConfidenceLevel = item.Confidence ?? ConfidenceLevel.Medium,
                Accepted = true
            }).ToArray(),
            Confidence = item.Confidence ?? ConfidenceLevel.Medium,
            QualityResult = null,
            RequiresReview = true
        };
    }
}
