/*
 * Turns quality-analysis outputs into readable explanations: a short summary and a list of
 * explanation items. The items are a confidence breakdown, an optional keyword-pipeline note and
 * up to eight distinct issues. A weak-result warning is placed at the front when one exists. The
 * work is synchronous and is returned as a completed task. Cancellation is checked once, before
 * any work starts.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.Services;

internal sealed class ExplainabilityService : IExplainabilityService
{
    public Task<ExplainabilityResult> BuildAsync(
        QualityAnalysisRequest request,
        ConfidenceResult confidence,
        IReadOnlyList<QualityIssue> issues,
        WeakResultDetectionResult weakResult,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(issues);
        ArgumentNullException.ThrowIfNull(weakResult);
        ct.ThrowIfCancellationRequested();

        var items = new List<ExplainabilityItem>();
        AddOverallConfidenceExplanation(items, confidence);
        AddKeywordPipelineExplanation(items, request);

        // Issues that repeat the same type, field and message collapse to their first occurrence.
        // The cap of eight applies after this de-duplication, so later distinct issues are dropped
        // from the items.
        foreach (var issue in issues
            .DistinctBy(issue => (issue.IssueType, issue.RelatedField, issue.Message))
            .Take(8))
        {
            items.Add(new ExplainabilityItem
            {
                Title = BuildIssueTitle(issue),
                Message = BuildIssueExplanation(issue),
                RelatedField = issue.RelatedField
            });
        }

        // Inserting at index 0 moves the warning ahead of the confidence item. A weak result with
        // a blank message adds no item here, although WeakResultExplanation below still falls back
        // to default text.
        if (weakResult.IsWeakResult && !string.IsNullOrWhiteSpace(weakResult.WarningMessage))
        {
            items.Insert(0, new ExplainabilityItem
            {
                Title = "Weak result",
                Message = weakResult.WarningMessage,
                RelatedField = "Overall"
            });
        }

        // The summary is built from the full issue list, not the de-duplicated and capped subset
        // shown in the items.
        var summary = BuildSummary(confidence, issues, weakResult);
        var weakResultExplanation = weakResult.IsWeakResult
            ? weakResult.WarningMessage ?? "Result quality appears weak and should be reviewed before applying."
            : null;

        return Task.FromResult(new ExplainabilityResult
        {
            Summary = summary,
            Items = items,
            WeakResultExplanation = weakResultExplanation
        });
    }

    private static void AddOverallConfidenceExplanation(
        ICollection<ExplainabilityItem> items,
        ConfidenceResult confidence)
    {
        // The F2 format rounds to two decimals, so 0.8765 is shown as "0.88". Interpolation uses
        // the current culture, so the decimal separator can vary by locale.
        items.Add(new ExplainabilityItem
        {
            Title = "Confidence",
            Message =
                $"Overall confidence is {confidence.OverallConfidence:F2} ({FormatQualityLevel(confidence.QualityLevel)}). " +
                $"Keywords {confidence.KeywordConfidence:F2}, description {confidence.DescriptionConfidence:F2}, " +
                $"title {confidence.TitleConfidence:F2}, CLIP relevance {confidence.ClipConfidence:F2}.",
            RelatedField = "Overall"
        });
    }

    private static void AddKeywordPipelineExplanation(
        ICollection<ExplainabilityItem> items,
        QualityAnalysisRequest request)
    {
        var pipeline = request.KeywordPipelineResult;
        // Without a pipeline result, no keyword item is added and the issue items follow the
        // confidence item directly.
        if (pipeline is null)
        {
            return;
        }

        items.Add(new ExplainabilityItem
        {
            Title = "Keyword pipeline",
            Message =
                $"The keyword pipeline generated {pipeline.GeneratedCount} candidates, kept {pipeline.FilteredCount} after filtering, " +
                $"and selected {pipeline.FinalCount} final keywords." +
                (pipeline.IsInsufficient ? " Fallback expansion was needed because the first pass underfilled the target." : string.Empty),
            RelatedField = "Keywords"
        });
    }

    private static string BuildSummary(
        ConfidenceResult confidence,
        IReadOnlyList<QualityIssue> issues,
        WeakResultDetectionResult weakResult)
    {
        // A weak result takes precedence over the issue-based summaries. If it has no message, a
        // fallback quoting the overall confidence is used.
        if (weakResult.IsWeakResult)
        {
            return weakResult.WarningMessage ?? $"Result quality appears weak ({confidence.OverallConfidence:F2}).";
        }

        if (issues.Count == 0)
        {
            return $"Result quality is {FormatQualityLevel(confidence.QualityLevel).ToLowerInvariant()} with no major issues detected.";
        }

        // The lead issue is the one with the smallest Severity value, with ties broken by
        // IssueType order. First cannot throw here because the list has at least one issue.
        var leadIssue = issues
            .OrderBy(issue => issue.Severity)
            .ThenBy(issue => issue.IssueType)
            .First();

        return $"Result quality is {FormatQualityLevel(confidence.QualityLevel).ToLowerInvariant()} ({confidence.OverallConfidence:F2}). Main concern: {BuildShortReason(leadIssue)}.";
    }

    private static string BuildIssueTitle(QualityIssue issue)
    {
        // Any issue type not listed gets the generic title "Quality issue".
        return issue.IssueType switch
        {
            QualityIssueType.WeakKeywords => "Weak keywords",
            QualityIssueType.Duplicates => "Duplicates",
            QualityIssueType.GenericText => "Generic text",
            QualityIssueType.LowRelevance => "Low relevance",
            QualityIssueType.MetaTextLeakage => "Meta-text leakage",
            QualityIssueType.HallucinationRisk => "Hallucination risk",
            QualityIssueType.InsufficientKeywords => "Too few keywords",
            QualityIssueType.OverKeyworded => "Over-keywording",
            _ => "Quality issue"
        };
    }

    private static string BuildIssueExplanation(QualityIssue issue)
    {
        // For unlisted issue types, the explanation falls back to the issue's own message, or to a
        // generic sentence when that message is blank.
        return issue.IssueType switch
        {
            QualityIssueType.WeakKeywords => "Several surviving keywords look too weak or generic, so the final set may not describe the image precisely enough.",
            QualityIssueType.Duplicates => "The keyword set still repeats similar terms too often, which reduces diversity and hurts metadata quality.",
            QualityIssueType.GenericText => "The generated text relies on filler phrasing instead of image-specific detail, so it may need retry or manual editing.",
            QualityIssueType.LowRelevance => "Keyword-to-image relevance is low, which means the current keywords are not strongly supported by CLIP scoring.",
            QualityIssueType.MetaTextLeakage => "The result contains formatting labels, instruction residue, or other meta-text that should not appear in final metadata.",
            QualityIssueType.HallucinationRisk => "The text contains uncertainty markers or unsupported details that raise the risk of hallucinated content.",
            QualityIssueType.InsufficientKeywords => "Too few keywords survived filtering, so recall is likely lower than requested and the result may be incomplete.",
            QualityIssueType.OverKeyworded => "The keyword list is denser than needed and may include unnecessary repetition or low-value additions.",
            _ => string.IsNullOrWhiteSpace(issue.Message)
                ? "A deterministic quality rule flagged this result for review."
                : issue.Message
        };
    }

    private static string BuildShortReason(QualityIssue issue)
    {
        return issue.IssueType switch
        {
            QualityIssueType.WeakKeywords => "keywords are too weak",
            QualityIssueType.Duplicates => "keyword duplication is too high",
            QualityIssueType.GenericText => "description is too generic",
            QualityIssueType.LowRelevance => "keyword-image relevance is low",
            QualityIssueType.MetaTextLeakage => "meta-text leaked into the result",
            QualityIssueType.HallucinationRisk => "hallucination risk markers were found",
            QualityIssueType.InsufficientKeywords => "too few keywords survived",
            QualityIssueType.OverKeyworded => "the keyword list is too dense",
            _ => "a quality rule was triggered"
        };
    }

    /// <summary>
    /// Values not listed fall back to the enum member's name.
    /// </summary>
    private static string FormatQualityLevel(QualityLevel level)
    {
        return level switch
        {
            QualityLevel.VeryLow => "Very low",
            QualityLevel.Low => "Low",
            QualityLevel.Medium => "Medium",
            QualityLevel.High => "High",
            QualityLevel.Excellent => "Excellent",
            _ => level.ToString()
        };
    }
}
