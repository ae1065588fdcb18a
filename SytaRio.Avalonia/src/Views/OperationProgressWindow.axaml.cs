/*
 * Shows an operation's status text, a progress bar with a "done/total" count and an optional hint
 * line, and lets the user cancel through a CancellationTokenSource shared with the caller. The
 * Cancel button only signals that token, so the running work must watch it. The window refuses
 * every close until MarkCompleted has been called, so callers call MarkCompleted before Close.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

public partial class OperationProgressWindow : Window
{
    private readonly CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Stays false until MarkCompleted sets it; OnClosing reads it to block closing.
    /// </summary>
    private bool _allowClose;

    public OperationProgressWindow(string title, CancellationTokenSource cancellationTokenSource)
    {
        InitializeComponent();
        Title = title;
        _cancellationTokenSource = cancellationTokenSource;
    }

    public void UpdateProgress(string status, int completed, int total)
    {
        StatusTextBlock.Text = status;

        // A zero or negative total means the count is unknown, so the bar spins and the count text
        // is cleared.
        if (total <= 0)
        {
            OperationProgressBar.IsIndeterminate = true;
            ProgressTextBlock.Text = string.Empty;
            return;
        }

        OperationProgressBar.IsIndeterminate = false;
        OperationProgressBar.Maximum = total;
        // Clamping keeps the bar in 0..total: 12 of 10 shows a full bar, while the text still
        // reads "12/10".
        OperationProgressBar.Value = Math.Max(0, Math.Min(completed, total));
        ProgressTextBlock.Text = $"{completed}/{total}";
    }

    public void SetHint(string? hint)
    {
        HintTextBlock.Text = hint ?? string.Empty;
        // A whitespace-only hint is assigned but kept hidden.
        HintTextBlock.IsVisible = !string.IsNullOrWhiteSpace(hint);
    }

    /// <summary>Shows the time left (or what stands in for it) on the hint line.</summary>
    public void UpdateRemaining(string remaining) => SetHint(remaining);

    public void SetCancelable(bool isCancelable)
    {
        CancelButton.IsVisible = isCancelable;
        CancelButton.IsEnabled = isCancelable;
    }

    public void MarkCompleted()
    {
        _allowClose = true;
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // A repeat click after cancelling does nothing.
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        _cancellationTokenSource.Cancel();
        CancelButton.IsEnabled = false;
        StatusTextBlock.Text = Localizer.Tr("FocusCatalogCb_Cancelling");
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}
