/*
 * Supplies the AI queue window's keyboard shortcuts and a row-detail template, plus a per-job view
 * model that turns an attribution job record into display text, progress, grouping and action
 * flags. The template binds by name to StatusDisplay and ErrorDisplay, which the job view model
 * computes on each read from its record. Key handling checks the window-wide shortcuts first
 * (filter focus, refresh, Escape). It then stops if an editable control is the source, and only
 * after that runs the row actions, each gated by a window Can* flag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using SytaRio.App.Avalonia.Converters;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class AiQueueWindow
{
    /// <summary>
    /// Builds a semibold status line above a wrapping error line. The bindings resolve by property
    /// name against the row's data context, and the ignored parameters mean every row gets the same
    /// panel shape.
    /// </summary>
    private static readonly FuncDataTemplate<object> StatusDetailTemplate = new((_, _) =>
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0)
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
        panel.Children.Add(title);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // The brush comes from a resource observable rather than a one-time lookup, so the text
        // follows resource or theme changes.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("AppSecondaryForegroundBrush"));
        detail.Bind(TextBlock.TextProperty, new Binding("ErrorDisplay"));
        panel.Children.Add(detail);

        return panel;
    });

    /// <summary>
    /// The handler is async void because it is an event handler. ConfigureAwait(true) resumes on
    /// the UI thread, so control access and setting e.Handled after an await stay on that thread.
    /// </summary>
    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            JobFilterTextBox.Focus();
            JobFilterTextBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.None)
        {
            // Passes the selected job's id, or null when nothing is selected.
            await RefreshAsync(SelectedJob?.Record.JobId).ConfigureAwait(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            // Escape works in two stages. A press first resets any non-default filter text, status
            // filter or sort order, and only when all three are already at their defaults does it
            // close the window.
            if (!string.IsNullOrWhiteSpace(JobFilterText) || SelectedJobFilter != FilterAllJobs || SelectedSortMode != SortNewestFirst)
            {
                ClearFiltersButton_Click(this, new RoutedEventArgs());
            }
            else
            {
                Close();
            }

            e.Handled = true;
            return;
        }

        // Enter, Delete and Ctrl+R are keys a text box uses itself, so they are ignored while an
        // editable control is the event source. The shortcuts above still fire there.
        if (IsEditableControl(e.Source))
        {
            return;
        }

        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && CanOpenModeration)
        {
            OpenModerationButton_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && CanCancelSelectedJob)
        {
            await CancelSelectedJobAsync().ConfigureAwait(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.Control && CanRetrySelectedJob)
        {
            await RetrySelectedJobAsync().ConfigureAwait(true);
            e.Handled = true;
        }
    }
}

/// <summary>
/// Every property is computed from Record on each read and nothing raises change notifications, so
/// a changed record needs a new view model to show up.
/// </summary>
public sealed class AttributionQueueJobViewModel
{
    public AttributionQueueJobViewModel(AttributionJobRecord record)
    {
        Record = record;
    }

    public AttributionJobRecord Record { get; }

    /// <summary>
    /// Completed shows "Applied" only when every item is applied and there is at least one item.
    /// For example, 3 of 3 applied gives "Applied", while 2 of 3 or 0 of 0 gives "Completed".
    /// </summary>
    public string StatusDisplay => Record.Status switch
    {
        AttributionJobStatus.Pending => "Pending",
        AttributionJobStatus.Processing => "Processing",
        AttributionJobStatus.AwaitingModeration => "Awaiting moderation",
        AttributionJobStatus.Completed => Record.AppliedItems == Record.TotalItems && Record.TotalItems > 0 ? "Applied" : "Completed",
        AttributionJobStatus.Failed => "Failed",
        AttributionJobStatus.Cancelled => "Cancelled",
        AttributionJobStatus.PausedDueToBalance => "Paused due to balance",
        _ => Record.Status.ToString()
    };

    public string ProgressDisplay
    {
        get
        {
            // Counts completed, failed, review and applied items as done. For example, 2
            // completed, 1 failed, 1 review and 0 applied out of 8 gives "4/8 (50%)".
            int done = Record.CompletedItems + Record.FailedItems + Record.NeedsReviewItems + Record.AppliedItems;
            return $"{done}/{Record.TotalItems} ({ProgressPercent}%)";
        }
    }

    public string ImageCountDisplay => Record.TotalItems.ToString();

    public string JobTypeDisplay
    {
        get
        {
            if (Record.Mode == AttributionJobMode.BatchShared) return "Batch shared";
            // A non-shared job with exactly one item is labelled a single image.
            return Record.TotalItems > 1 ? "Batch individual" : "Single image";
        }
    }

    /// <summary>
    /// A null or blank style id falls back to a fixed default label, which also feeds SearchText.
    /// </summary>
    public string StyleDisplay => string.IsNullOrWhiteSpace(Record.StyleId) ? "adobe" : Record.StyleId;

    public string ModeDisplay => Record.AiMode.ToString();

    public string CreatedDisplay => Record.CreatedAtUtc.ToLocalTime().ToString("g");

    /// <summary>
    /// Sorts on the raw UTC ticks, independent of the local-time formatting used for display.
    /// </summary>
    public long CreatedSortTicks => Record.CreatedAtUtc.Ticks;

    public int FailureCount => Record.FailedItems;

    /// <summary>
    /// Uses the same done sum, rounded with Math.Round's default midpoint-to-even rule, so 1 of 8
    /// (12.5) gives 12. Zero items yields 0 instead of dividing by zero.
    /// </summary>
    public int ProgressPercent => Record.TotalItems > 0
        ? (int)Math.Round((double)(Record.CompletedItems + Record.FailedItems + Record.NeedsReviewItems + Record.AppliedItems) / Record.TotalItems * 100.0)
        : 0;

    /// <summary>
    /// Paused-for-balance jobs share the Pending group, and any status not listed, including
    /// Completed, lands in "Completed".
    /// </summary>
    public string GroupDisplay => Record.Status switch
    {
        AttributionJobStatus.Pending or AttributionJobStatus.PausedDueToBalance => "Pending",
        AttributionJobStatus.Processing => "Processing",
        AttributionJobStatus.AwaitingModeration => "Awaiting Moderation",
        AttributionJobStatus.Failed => "Failed",
        AttributionJobStatus.Cancelled => "Cancelled",
        _ => "Completed"
    };

    /// <summary>
    /// Gives the group order; an unlisted status sorts last at 6 even though GroupDisplay labels it
    /// Completed.
    /// </summary>
    public int GroupSortOrder => Record.Status switch
    {
        AttributionJobStatus.Pending or AttributionJobStatus.PausedDueToBalance => 0,
        AttributionJobStatus.Processing => 1,
        AttributionJobStatus.AwaitingModeration => 2,
        AttributionJobStatus.Failed => 3,
        AttributionJobStatus.Completed => 4,
        AttributionJobStatus.Cancelled => 5,
        _ => 6
    };

    /// <summary>
    /// Builds one space-joined string of the displayed values, so the filter matches the same text
    /// the user sees, including the mapped error text.
    /// </summary>
    public string SearchText => string.Join(
        " ",
        Record.JobId,
        StatusDisplay,
        JobTypeDisplay,
        StyleDisplay,
        ModeDisplay,
        ErrorDisplay);

    /// <summary>
    /// Checks in this order: the job's error message, then the failed count, then the review count,
    /// and finally "-".
    /// </summary>
    public string ErrorDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Record.ErrorMessage))
            {
                return AiAttributionMessageText.For(Record.ErrorMessage);
            }

            if (Record.FailedItems > 0)
            {
                return $"{Record.FailedItems} image(s) failed.";
            }

            return Record.NeedsReviewItems > 0 ? $"{Record.NeedsReviewItems} image(s) waiting for moderation." : "-";
        }
    }

    /// <summary>
    /// Completed, Failed and Cancelled jobs cannot be cancelled; only the four listed states can.
    /// </summary>
    public bool CanCancel => Record.Status is AttributionJobStatus.Pending
        or AttributionJobStatus.Processing
        or AttributionJobStatus.AwaitingModeration
        or AttributionJobStatus.PausedDueToBalance;

    /// <summary>
    /// Either condition is enough, so a job in any status that still has items needing review
    /// allows moderation.
    /// </summary>
    public bool CanOpenModeration => Record.NeedsReviewItems > 0 || Record.Status == AttributionJobStatus.AwaitingModeration;
}
