/*
 * Wraps one attribution item record for a queue row, deriving status, error and quality text and a
 * retry flag from the record on each read. Error text passes through the same message mapper the
 * job view model uses, so item and job errors read alike.
 */
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Converters;

namespace SytaRio.App.Avalonia.Views;

public sealed class AttributionQueueItemViewModel
{
    public AttributionQueueItemViewModel(AttributionItemRecord record)
    {
        Record = record;
    }

    public AttributionItemRecord Record { get; }

    public string RelativePath => Record.RelativePath;

    public string ErrorDisplay
    {
        get
        {
            // Any non-blank error is mapped for display, and a null or whitespace error shows "-".
            if (!string.IsNullOrWhiteSpace(Record.Error))
            {
                return AiAttributionMessageText.For(Record.Error);
            }

            return "-";
        }
    }

    /// <summary>
    /// Only failed, cancelled or balance-paused items can be retried. Pending, processing,
    /// completed, applied, approved and review items are excluded.
    /// </summary>
    public bool CanRetry => Record.Status is AttributionItemStatus.Failed or AttributionItemStatus.Cancelled or AttributionItemStatus.PausedDueToBalance;

    public string QualityDisplay
    {
        get
        {
            // The null-conditional covers both a missing AI result and a missing quality result,
            // and either case shows "-".
            if (Record.AiResult?.QualityResult != null)
            {
                return FormatQualityDisplay(Record.AiResult.QualityResult);
            }

            return "-";
        }
    }

    public string StatusDisplay
    {
        get
        {
            var s = Record.Status;
            return s switch
            {
                AttributionItemStatus.Pending => "Pending",
                AttributionItemStatus.Processing => "Processing",
                AttributionItemStatus.Completed => "Completed",
                AttributionItemStatus.Applied => "Applied",
                AttributionItemStatus.Failed => "Failed",
                AttributionItemStatus.NeedsReview => "Awaiting moderation",
                AttributionItemStatus.Approved => "Approved",
                AttributionItemStatus.Cancelled => "Cancelled",
                AttributionItemStatus.PausedDueToBalance => "Paused due to balance",
                _ => Record.Status.ToString()
            };
        }
    }
    /// <summary>
    /// Shows the quality level alone, or appends a weak marker, so a weak result at level X reads
    /// "X | weak".
    /// </summary>
    private static string FormatQualityDisplay(MetadataQualityResult quality)
    {
        if (!quality.IsWeakResult)
        {
            return quality.QualityLevel.ToString();
        }

        return $"{quality.QualityLevel} | weak";
    }
}
