/*
 * Runs one catalog focus analysis when the window first opens and shows its live progress.
 * OnOpened starts a stopwatch and a one-second timer, then awaits the service with a Progress
 * callback that sends each report through ApplyProgress, which rewrites the file name, the counts
 * and the bar and then refreshes the time labels. The Cancel button and every close request both
 * trip the one shared cancellation token, and closing is refused until the analysis ends. When the
 * service returns or throws, the outcome is stored in Summary or Failure, the timers stop and the
 * window closes itself, so callers read those two properties after it has closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Progress window for catalog focus classification.
/// </summary>
public sealed class FocusCatalogAnalysisProgressWindow : Window
{
    private readonly IFocusCatalogAnalysisService _service;
    private readonly string _catalogFolderPath;
    private readonly FocusCatalogAnalysisOptions _options;
    private readonly CancellationTokenSource _cts;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _currentFile;
    private readonly TextBlock _counts;
    private readonly TextBlock _elapsed;
    private readonly TextBlock _remaining;
    private readonly Button _cancelButton;
    private readonly DispatcherTimer _elapsedTimer;
    private readonly Stopwatch _stopwatch;
    /// <summary>
    /// Most recent report; RefreshTimeText reads its EstimatedRemaining on every refresh and its
    /// Elapsed once the stopwatch has stopped.
    /// </summary>
    private FocusCatalogAnalysisProgress _lastProgress;
    /// <summary>
    /// Guards OnOpened so that a second Opened event cannot start a second analysis.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Stays false until the analysis finishes; OnClosing turns close requests into a cancel while
    /// it is false.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Set only when AnalyzeAsync completes without throwing, so it stays null on failure.
    /// </summary>
    public FocusCatalogAnalysisSummary? Summary { get; private set; }

    /// <summary>
    /// Holds any exception from the service, including a cancellation exception if the service
    /// throws one after Cancel.
    /// </summary>
    public Exception? Failure { get; private set; }

    public FocusCatalogAnalysisProgressWindow(
        IFocusCatalogAnalysisService service,
        string catalogFolderPath,
        FocusCatalogAnalysisOptions options)
    {
        _service = service;
        _catalogFolderPath = catalogFolderPath;
        _options = options;
        _cts = new CancellationTokenSource();
        // Starts indeterminate; ApplyProgress switches it to determinate once a report has a
        // positive TotalCount.
        _progressBar = new ProgressBar
        {
            Height = 18,
            IsIndeterminate = true,
            Minimum = 0
        };
        _currentFile = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxHeight = 42 };
        _counts = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
        _elapsed = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        _remaining = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        _cancelButton = new Button
        {
            Content = Localizer.Tr("Common_Cancel"),
            MinWidth = 100,
            Padding = new global::Avalonia.Thickness(14, 6)
        };
        // Refreshes the time labels every second so the elapsed time keeps moving between progress
        // reports.
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stopwatch = new Stopwatch();
        _lastProgress = new FocusCatalogAnalysisProgress();

        Title = Localizer.Tr("FocusCatalogCb_Title");
        Width = 620;
        Height = 430;
        MinWidth = 580;
        MinHeight = 400;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ResolveBrush("AppWindowBackgroundBrush", Color.FromRgb(35, 35, 38));
        IBrush foreground = ResolveBrush("AppControlForegroundBrush", Color.FromRgb(236, 236, 236));
        IBrush secondary = ResolveBrush("AppSecondaryForegroundBrush", Color.FromRgb(160, 160, 168));
        _currentFile.Foreground = foreground;
        _counts.Foreground = foreground;
        _elapsed.Foreground = secondary;
        _remaining.Foreground = secondary;
        // Only signals cancellation; the window stays open until the service actually returns.
        _cancelButton.Click += (_, _) => RequestCancel();
        Content = BuildContent(foreground, secondary);
        _elapsedTimer.Tick += (_, _) => RefreshTimeText();
        Opened += OnOpened;

        // Fills every label with zero counts and the scanning text before the first report, so
        // nothing shows blank.
        ApplyProgress(new FocusCatalogAnalysisProgress());
    }

    private Control BuildContent(IBrush foreground, IBrush secondary)
    {
        var title = new TextBlock
        {
            Text = Localizer.Tr("FocusCatalogCb_Analyzing"),
            FontSize = 15,
            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };
        // Counts take the wide left column across both rows, with elapsed above remaining in the
        // fixed 170-wide right column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,170"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new global::Avalonia.Thickness(0, 12, 0, 0)
        };
        Grid.SetColumn(_counts, 0);
        Grid.SetRowSpan(_counts, 2);
        grid.Children.Add(_counts);
        Grid.SetColumn(_elapsed, 1);
        grid.Children.Add(_elapsed);
        Grid.SetColumn(_remaining, 1);
        Grid.SetRow(_remaining, 1);
        grid.Children.Add(_remaining);

        var hintBorder = new Border
        {
            Margin = new global::Avalonia.Thickness(0, 12, 0, 0),
            Padding = new global::Avalonia.Thickness(12),
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(6),
            Background = ResolveBrush("AppSurfaceBackgroundBrush", Color.FromRgb(42, 42, 46)),
            BorderBrush = ResolveBrush("AppBorderBrush", Color.FromRgb(58, 58, 64)),
            Child = new TextBlock
            {
                Text = Localizer.Tr("FocusCatalogCb_Hint"),
                Foreground = secondary,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18
            }
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 14, 0, 0)
        };
        buttons.Children.Add(_cancelButton);

        _currentFile.Margin = new global::Avalonia.Thickness(0, 12, 0, 0);
        _progressBar.Margin = new global::Avalonia.Thickness(0, 12, 0, 0);

        return new StackPanel
        {
            Margin = new global::Avalonia.Thickness(20, 18, 20, 18),
            Children =
            {
                title,
                _currentFile,
                _progressBar,
                grid,
                hintBorder,
                buttons
            }
        };
    }

    /// <summary>
    /// Async void because it is an event handler; the catch takes every exception so none escapes
    /// onto the dispatcher.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (_started) return;
        _started = true;
        _stopwatch.Start();
        _elapsedTimer.Start();
        try
        {
            // The Progress instance is created here on the UI thread and captures its
            // synchronization context, so ApplyProgress runs on the UI thread and may touch
            // controls.
            Summary = await _service.AnalyzeAsync(
                _catalogFolderPath,
                _options,
                new Progress<FocusCatalogAnalysisProgress>(ApplyProgress),
                _cts.Token);
        }
        catch (Exception ex)
        {
            Failure = ex;
        }
        finally
        {
            _elapsedTimer.Stop();
            _stopwatch.Stop();
            // Must be set before Close, or OnClosing would cancel this close as well.
            _allowClose = true;
            Close();
        }
    }

    private void ApplyProgress(FocusCatalogAnalysisProgress progress)
    {
        _lastProgress = progress;
        // Before the first file arrives the path is blank and the scanning text is shown;
        // otherwise only the file name is shown, without its folder.
        var current = string.IsNullOrWhiteSpace(progress.CurrentFilePath)
            ? Localizer.Tr("FocusCatalogCb_Scanning")
            : Path.GetFileName(progress.CurrentFilePath);
        _currentFile.Text = Localizer.TrFormat("FocusCatalogCb_CurrentFormat", current);
        _counts.Text = Localizer.TrFormat(
            "FocusCatalogCb_CountsFormat",
            progress.AnalyzedCount,
            progress.TotalCount,
            progress.FocusedCount,
            progress.BorderlineCount,
            progress.OutOfFocusCount,
            progress.UnableToDetermineCount,
            progress.SkippedCount,
            progress.FailedCount);

        // A total of zero or less means the total is not known yet. Otherwise the value is clamped
        // to the range: 120 analyzed of 100 draws as 100, and -1 draws as 0.
        if (progress.TotalCount <= 0)
        {
            _progressBar.IsIndeterminate = true;
        }
        else
        {
            _progressBar.IsIndeterminate = false;
            _progressBar.Maximum = progress.TotalCount;
            _progressBar.Value = Math.Clamp(progress.AnalyzedCount, 0, progress.TotalCount);
        }
        RefreshTimeText();
    }

    private void RefreshTimeText()
    {
        // Uses the live stopwatch while the analysis runs; after it stops, the Elapsed from the
        // last report is shown instead.
        var elapsed = _stopwatch.IsRunning ? _stopwatch.Elapsed : _lastProgress.Elapsed;
        _elapsed.Text = Localizer.TrFormat("FocusCatalogCb_ElapsedFormat", FormatDuration(elapsed));
        // A null EstimatedRemaining shows the unknown text rather than a zero duration.
        _remaining.Text = _lastProgress.EstimatedRemaining is { } remaining
            ? Localizer.TrFormat("FocusCatalogCb_RemainingFormat", FormatDuration(remaining))
            : Localizer.Tr("FocusCatalogCb_RemainingUnknown");
    }

    private void RequestCancel()
    {
        // Repeated clicks or repeated close attempts cancel only once and set the cancelling text
        // only once.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _cancelButton.IsEnabled = false;
        _currentFile.Text = Localizer.Tr("FocusCatalogCb_Cancelling");
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The user cannot close this modal-like progress window while analysis is
        // still running; Cancel remains the explicit way to stop. Once the
        // service returns, OnOpened sets _allowClose before Close().
        if (!_allowClose)
        {
            RequestCancel();
            // Keeps the window open; the real close comes later from the finally block in
            // OnOpened.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    private static string FormatDuration(TimeSpan value)
    {
        // Hours appear only from one hour up: 90 seconds gives 01:30, and 75 minutes gives
        // 01:15:00.
        return value.TotalHours >= 1
            ? value.ToString(@"hh\:mm\:ss")
            : value.ToString(@"mm\:ss");
    }

    private static IBrush ResolveBrush(string key, Color fallback)
    {
        // Looks the key up for the active theme variant; with no application, a missing key or a
        // resource that is not a brush, it falls back to a solid brush of the given color.
        if (global::Avalonia.Application.Current?.TryGetResource(
                key, global::Avalonia.Application.Current.ActualThemeVariant, out var resource) == true
            && resource is IBrush brush)
        {
            return brush;
        }
        return new SolidColorBrush(fallback);
    }
}
