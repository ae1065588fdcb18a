/*
 * Builds a recovery dialogue from a PendingOperationRecovery and reports the user's choice. The
 * second constructor copies the record's resume, rollback and accept-current-state flags into
 * fields. It then fills the summary, one row per proposal item and the unavailable-reason text,
 * and sets button labels and enabled states. BuildRow picks each row's path through
 * ResolveItemPath and its wording through DescribeAction. The click handlers check the stored
 * flags again, and the private Close overload stores the choice in Choice before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The dialogue that asks what to do with a recorded operation that ended badly.
/// It describes each affected file in plain language, says what recovery would do with it,
/// and lets the user choose between finishing the operation, rolling it back, or deciding
/// later. The dialogue is advisory: it only reports its choice.
/// </summary>
public partial class OperationRecoveryWindow : Window
{
    /// <summary>
    /// Assigned at the end of the pending constructor and used as the target of the catalog-folder
    /// reveal button; it stays null under the parameterless constructor.
    /// </summary>
    private readonly string _catalogFolderPath;
    private readonly bool _canResume;
    private readonly bool _canRollBack;
    private readonly bool _canAcceptCurrentState;

    /// <summary>
    /// A constructor the designer and plain instantiation can use without supplying the
    /// pending record.
    /// </summary>
    public OperationRecoveryWindow()
    {
        InitializeComponent();
        // Ticking or clearing the box re-runs UpdateResumeAvailability, so the resume button
        // follows the checkbox; the chained constructor depends on this wiring being done first.
        AcceptCurrentStateCheckBox.IsCheckedChanged += (_, _) => UpdateResumeAvailability();
    }

    /// <summary>Initialises the dialogue from a pending record the startup check found.</summary>
    public OperationRecoveryWindow(PendingOperationRecovery pending) : this()
    {
        ArgumentNullException.ThrowIfNull(pending);

        // Whether anything can be finished or taken back decides which buttons may do
        // anything. When neither is possible the user only needs to know, so the dialogue
        // says so and its single button closes it.
        _canResume = pending.CanResume;
        _canRollBack = pending.CanRollBack;
        // Accepting the current state is offered only when resuming is impossible; with CanResume
        // true and CanAcceptCurrentState true this stays false.
        _canAcceptCurrentState = !pending.CanResume && pending.CanAcceptCurrentState;

        SummaryText.Text = Localizer.Instance.Format(
            "Recovery_Summary",
            DescribeKind(pending.Operation.Kind),
            pending.Operation.ItemCount,
            pending.CatalogFolderPath,
            pending.Operation.PlannedAtUtc.ToLocalTime()
                .ToString("g", Localizer.Instance.CurrentCulture));

        ItemsList.ItemsSource = pending.Proposal.Items
            .Select(item => BuildRow(item, pending.CanResume))
            .ToList();

        ManualReviewText.IsVisible = pending.NeedsManualReview;
        // This is a first estimate; the reason text below may make it visible, and the
        // accept-current-state branch may hide it again.
        ActionUnavailableText.IsVisible = !_canResume && !_canRollBack;

        List<string> unavailableReasons = new();
        // A resume reason is listed only when resuming is blocked and a specific reason exists; an
        // offending path goes on a separate line beneath it.
        if (!pending.CanResume && pending.ResumeUnavailableReason !=
            RecoveryActionUnavailableReason.None)
        {
            string reason = Localizer.Instance.Format(
                "Recovery_ResumeUnavailableFormat",
                DescribeUnavailable(pending.ResumeUnavailableReason));
            if (!string.IsNullOrWhiteSpace(pending.ResumeUnavailablePath))
            {
                reason += Environment.NewLine + pending.ResumeUnavailablePath;
            }

            unavailableReasons.Add(reason);
        }

        if (!pending.CanRollBack && pending.RollBackUnavailableReason !=
            RecoveryActionUnavailableReason.None)
        {
            unavailableReasons.Add(Localizer.Instance.Format(
                "Recovery_RollbackUnavailableFormat",
                DescribeUnavailable(pending.RollBackUnavailableReason)));
        }

        if (unavailableReasons.Count > 0)
        {
            ActionUnavailableText.Text = string.Join(Environment.NewLine, unavailableReasons);
            ActionUnavailableText.IsVisible = true;
        }

        // This runs after the flag fields are set, because the enabled state is computed from them
        // and the checkbox.
        UpdateResumeAvailability();
        RollBackButton.IsEnabled = pending.CanRollBack;
        if (pending.NeedsOnlyFinalising)
        {
            ResumeButton.Content = Localizer.Tr("Recovery_FinaliseButton");
        }

        if (pending.IsInterruptedRollback)
        {
            RollBackButton.Content = Localizer.Tr("Recovery_ContinueRollBackButton");
        }

        // This block comes after the finalise label, so when accepting the current state is
        // offered its label replaces "finalise" on the resume button.
        AcceptCurrentStatePanel.IsVisible = _canAcceptCurrentState;
        if (_canAcceptCurrentState)
        {
            ResumeButton.Content = Localizer.Tr("Recovery_AcceptCurrentStateButton");
            // The manual-review and unavailable messages are hidden here even if they were shown
            // above.
            ManualReviewText.IsVisible = false;
            ActionUnavailableText.IsVisible = false;
        }

        _catalogFolderPath = pending.CatalogFolderPath;
        OpenCatalogFolderButton.IsVisible = !string.IsNullOrWhiteSpace(_catalogFolderPath);
    }

    /// <summary>The choice the user made.</summary>
    public OperationRecoveryChoice Choice { get; private set; }

    /// <summary>
    /// Each listed reason maps to its own resource key; any other value, None included, gets the
    /// unsupported-replay text. The constructor only calls this for reasons other than None.
    /// </summary>
    private static string DescribeUnavailable(RecoveryActionUnavailableReason reason)
    {
        string key = reason switch
        {
            RecoveryActionUnavailableReason.IncompletePaths => "Recovery_Unavailable_IncompletePaths",
            RecoveryActionUnavailableReason.SourceUnavailable => "Recovery_Unavailable_SourceUnavailable",
            RecoveryActionUnavailableReason.DestinationOccupied => "Recovery_Unavailable_DestinationOccupied",
            RecoveryActionUnavailableReason.SourceUnreadable => "Recovery_Unavailable_SourceUnreadable",
            RecoveryActionUnavailableReason.ManualReview => "Recovery_Unavailable_ManualReview",
            RecoveryActionUnavailableReason.RestoreUnavailable => "Recovery_Unavailable_RestoreUnavailable",
            RecoveryActionUnavailableReason.InterruptedRollBack => "Recovery_Unavailable_InterruptedRollback",
            _ => "Recovery_Unavailable_UnsupportedReplay",
        };

        return Localizer.Tr(key);
    }

    /// <summary>Describes one affected item for display.</summary>
    private static RecoveryItemRow BuildRow(OperationItemRecoveryProposal proposal, bool canResume)
    {
        // A path observed during the check wins over the recorded ones. The name is the file part
        // of that path, so "/cat/a.jpg" gives "a.jpg"; with no path it falls back to the item's
        // relative path or an empty string.
        string? path = string.IsNullOrWhiteSpace(proposal.ObservedPath)
            ? ResolveItemPath(proposal.Item)
            : proposal.ObservedPath;
        string name = string.IsNullOrWhiteSpace(path)
            ? proposal.Item.RelativePath ?? string.Empty
            : System.IO.Path.GetFileName(path);

        string action = DescribeAction(proposal, canResume);

        return new RecoveryItemRow(
            name,
            path ?? string.Empty,
            Localizer.Instance.Format("Recovery_ItemDescription", action, proposal.Item.FieldKey ?? string.Empty));
    }

    /// <summary>
    /// The path most worth showing for an item: where it is now, falling back to where it was
    /// recorded as having been written.
    /// </summary>
    private static string? ResolveItemPath(OperationItemRecord item)
    {
        // The order of preference is: a target that exists on disk, then the source, then the
        // target even if missing, then the catalog root joined with the relative path. Null means
        // none of these is known.
        if (!string.IsNullOrWhiteSpace(item.TargetPath) && System.IO.File.Exists(item.TargetPath))
        {
            return item.TargetPath;
        }

        if (!string.IsNullOrWhiteSpace(item.SourcePath))
        {
            return item.SourcePath;
        }

        if (!string.IsNullOrWhiteSpace(item.TargetPath))
        {
            return item.TargetPath;
        }

        if (!string.IsNullOrWhiteSpace(item.CatalogRoot) && !string.IsNullOrWhiteSpace(item.RelativePath))
        {
            return System.IO.Path.Combine(item.CatalogRoot, item.RelativePath);
        }

        return null;
    }

    /// <summary>Says, in the user's language, what recovery would do with one item.</summary>
    private static string DescribeAction(OperationItemRecoveryProposal proposal, bool canResume)
    {
        // A final status wins over the proposed action, so an item that already succeeded shows as
        // finished even if the proposal says Resume.
        if (proposal.Item.Status is OperationItemStatus.Succeeded or OperationItemStatus.Applied
            or OperationItemStatus.Skipped
            or OperationItemStatus.Cancelled
            or OperationItemStatus.RolledBack or OperationItemStatus.Reverted)
        {
            return Localizer.Tr("Recovery_Action_Finished");
        }

        // The resume wording depends on whether the whole operation can be resumed, not on this
        // item alone; any action not matched here is described as needing manual review.
        return proposal.Action switch
        {
            OperationItemRecoveryAction.Resume => Localizer.Tr(
                canResume ? "Recovery_Action_Resume" : "Recovery_Action_ResumeUnavailable"),
            OperationItemRecoveryAction.OfferRollback => Localizer.Tr("Recovery_Action_OfferRollback"),
            _ => Localizer.Tr("Recovery_Action_NeedsManualReview"),
        };
    }

    /// <summary>
    /// Kinds without a translation are shown as their raw string.
    /// </summary>
    private static string DescribeKind(string kind)
    {
        return kind switch
        {
            "MetadataEdit" => Localizer.Tr("Recovery_Kind_MetadataEdit"),
            "MetadataBatchEdit" => Localizer.Tr("Recovery_Kind_MetadataBatchEdit"),
            _ => kind,
        };
    }

    private async void ShowFileButton_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes from the button's DataContext, which is set when the button sits in an
        // item template; any other sender does nothing.
        if (sender is Control { DataContext: RecoveryItemRow row })
        {
            await RevealAsync(row.FullPath);
        }
    }

    private async void OpenCatalogFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        await RevealAsync(_catalogFolderPath);
    }

    private async System.Threading.Tasks.Task RevealAsync(string? path)
    {
        // A failed reveal reuses ManualReviewText, replacing its text and showing it even if it
        // was hidden.
        bool revealed = await FileRevealer.RevealAsync(TopLevel.GetTopLevel(this), path);

        // When revealing fails, the dialogue says so rather than silently doing nothing.
        if (!revealed)
        {
            ManualReviewText.Text = Localizer.Tr("Recovery_RevealFailed");
            ManualReviewText.IsVisible = true;
        }
    }

    private void ResumeButton_Click(object? sender, RoutedEventArgs e)
    {
        // The handlers check the state again instead of relying on the button's IsEnabled alone.
        if (!ResumeButton.IsEnabled)
        {
            return;
        }

        // Resume takes precedence. Accepting the current state also needs the box ticked;
        // otherwise the click does nothing and the window stays open.
        if (_canResume)
        {
            Close(OperationRecoveryChoice.Resume);
        }
        else if (_canAcceptCurrentState && AcceptCurrentStateCheckBox.IsChecked == true)
        {
            Close(OperationRecoveryChoice.AcceptCurrentState);
        }
    }

    private void UpdateResumeAvailability()
    {
        // With resume false, accept true and the box clear, the button is disabled; ticking the
        // box enables it.
        ResumeButton.IsEnabled = _canResume
            || (_canAcceptCurrentState && AcceptCurrentStateCheckBox.IsChecked == true);
    }

    private void RollBackButton_Click(object? sender, RoutedEventArgs e)
    {
        // Both the stored flag and the button state must allow rollback.
        if (_canRollBack && RollBackButton.IsEnabled)
        {
            Close(OperationRecoveryChoice.RollBack);
        }
    }

    private void DeferButton_Click(object? sender, RoutedEventArgs e)
    {
        // Deferring is always possible, even when no other action is.
        Close(OperationRecoveryChoice.Defer);
    }

    private void Close(OperationRecoveryChoice choice)
    {
        // Choice is set before closing so the caller can read it afterwards; closing the window
        // any other way leaves Choice at its default value.
        Choice = choice;
        Close();
    }
}
