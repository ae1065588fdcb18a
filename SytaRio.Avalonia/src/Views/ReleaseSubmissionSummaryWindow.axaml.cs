/*
 * Displays a read-only summary of a release submission check. The constructor copies the profile,
 * counts and top issues from a ReleaseSubmissionSummary into get-only properties, then makes the
 * window its own DataContext so the XAML bindings can read them. The pointer handler lets the user
 * drag the window, and the button handler closes it.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseSubmissionSummaryWindow : Window
{
    public ObservableCollection<ReleaseSubmissionIssueSummary> TopIssues { get; } = [];

    public ReleaseSubmissionSummaryWindow(ReleaseSubmissionSummary summary, string scopeLabel)
    {
        InitializeComponent();

        ScopeLabel = scopeLabel;
        // Falls back to the profile code when the name is null, empty or whitespace.
        ProfileName = string.IsNullOrWhiteSpace(summary.ValidationProfileName)
            ? summary.ValidationProfileCode
            : summary.ValidationProfileName;
        TotalImages = summary.TotalImages;
        CommercialReadyCount = summary.CommercialReadyCount;
        EditorialOnlyCount = summary.EditorialOnlyCount;
        BlockedCount = summary.BlockedCount;
        BlockerCount = summary.BlockerCount;
        WarningCount = summary.WarningCount;
        foreach (var issue in summary.TopIssues)
        {
            TopIssues.Add(issue);
        }

        // Computed once after the copy, so later changes to TopIssues would not update it.
        HasTopIssues = TopIssues.Count > 0;

        // Assigned last because these plain properties raise no change notification, so bindings
        // must find them already set.
        DataContext = this;
    }

    public string ScopeLabel { get; }
    public string ProfileName { get; }
    public int TotalImages { get; }
    public int CommercialReadyCount { get; }
    public int EditorialOnlyCount { get; }
    public int BlockedCount { get; }
    public int BlockerCount { get; }
    public int WarningCount { get; }
    public bool HasTopIssues { get; }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
