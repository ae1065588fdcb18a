/*
 * Builds every display string once in the constructor from the series, the encoder capability and
 * the output path, then binds the window to itself. Only Outcome changes afterwards: UpdateOutcome
 * reruns when the frame-rate or size selection changes and raises PropertyChanged for it. Create
 * reads the current control state into a TimelapseOptions object and closes with it. Cancel closes
 * with null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using SytaRio.Services.Timelapse;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Confirms a time-lapse video export.
///
/// It shows the series, lists its blocking issues and warnings, and offers the
/// encoder settings. A custom title bar, one result.
/// </summary>
public partial class TimelapseDialog : Window, INotifyPropertyChanged
{
    /// <summary>Rows shown before the rest collapse into one summary line.</summary>
    private const int IssueLinesShown = 12;

    /// <summary>
    /// Both arrays are indexed by the combo boxes' SelectedIndex in ReadOptions, so their order
    /// must match the order of the boxes' items.
    /// </summary>
    private static readonly int[] FrameRates = [24, 25, 30, 60];
    private static readonly int[] LongSides = [1920, 3840, 0]; // 0 keeps the source size

    private readonly TimelapseSeries _series;
    private readonly TimelapseEncoderCapability _capability;
    private readonly string _outputPath;

    /// <summary>
    /// Design-time only: Avalonia requires a parameterless constructor for the
    /// previewer.
    /// </summary>
    public TimelapseDialog() : this(new TimelapseSeries
    {
        Frames = Array.Empty<TimelapseFrameDescriptor>(),
        Issues = Array.Empty<TimelapseIssue>()
    }, TimelapseEncoderCapability.Unavailable("design", null), string.Empty)
    {
    }

    public TimelapseDialog(TimelapseSeries series, TimelapseEncoderCapability capability, string outputPath)
    {
        _series = series;
        _capability = capability;
        _outputPath = outputPath;

        // Blocking issues and warnings are split so that each gets its own capped list and
        // visibility flag.
        var blocking = series.Issues.Where(issue => issue.Blocking).ToList();
        var warnings = series.Issues.Where(issue => !issue.Blocking).ToList();
        BlockingIssues = Describe(blocking);
        Warnings = Describe(warnings);
        // Creating needs both an encodable series and an available encoder. Otherwise the outcome
        // text stays empty and the Create click does nothing.
        CanCreate = series.CanEncode && capability.Available;

        Summary = Localizer.Instance.Format("TimelapseDialog_SummaryFormat",
            series.Frames.Count, series.Width, series.Height);
        // A span is shown only for capture-time ordering with both values known. Otherwise the
        // dialog shows a by-name note if there are frames, or an empty string, which makes
        // HasTiming false.
        Timing = series.OrderedByCaptureTime && series.Span is { } span && series.MedianInterval is { } interval
            ? Localizer.Instance.Format("TimelapseDialog_SpanFormat", Duration(span), Duration(interval))
            : (series.Frames.Count > 0 ? Localizer.Tr("TimelapseDialog_OrderByName") : string.Empty);

        DeflickerAvailable = capability.DeflickerAvailable;
        DeflickerLabel = Localizer.Tr(capability.DeflickerAvailable
            ? "TimelapseDialog_Deflicker"
            : "TimelapseDialog_Deflicker_Unavailable");

        OutputNote = string.IsNullOrEmpty(outputPath)
            ? string.Empty
            : Localizer.Instance.Format("TimelapseDialog_OutputFormat", Path.GetFileName(outputPath));

        // The get-only properties above raise no change events, so they are all assigned before
        // DataContext lets the bindings read them.
        InitializeComponent();
        DataContext = this;

        // The handlers can only attach after InitializeComponent creates the boxes. The direct
        // call fills Outcome for the initial selections.
        FpsBox.SelectionChanged += (_, _) => UpdateOutcome();
        SizeBox.SelectionChanged += (_, _) => UpdateOutcome();
        UpdateOutcome();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Summary { get; }
    public string Timing { get; }
    public bool HasTiming => Timing.Length > 0;

    public IReadOnlyList<string> BlockingIssues { get; }
    public IReadOnlyList<string> Warnings { get; }
    public bool HasBlockingIssues => BlockingIssues.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    public bool CanCreate { get; }
    public bool DeflickerAvailable { get; }
    public string DeflickerLabel { get; }
    public string OutputNote { get; }

    /// <summary>The text under the settings; recomputed as the settings change.</summary>
    public string Outcome { get; private set; } = string.Empty;

    /// <summary>The confirmed options; null when the dialog was cancelled.</summary>
    public TimelapseOptions? Result { get; private set; }

    /// <summary>
    /// Clamping maps a SelectedIndex of -1 (no selection) to the first entry, giving 24 fps and
    /// 1920. Quality is High only at index 1. A checked deflicker box is ignored when the encoder
    /// lacks deflicker.
    /// </summary>
    private TimelapseOptions ReadOptions() => new()
    {
        FramesPerSecond = FrameRates[Math.Clamp(FpsBox.SelectedIndex, 0, FrameRates.Length - 1)],
        MaxLongSide = LongSides[Math.Clamp(SizeBox.SelectedIndex, 0, LongSides.Length - 1)],
        Quality = QualityBox.SelectedIndex == 1 ? TimelapseQuality.High : TimelapseQuality.Normal,
        Deflicker = DeflickerAvailable && DeflickerCheck.IsChecked == true
    };

    private void UpdateOutcome()
    {
        // The outcome text is blanked and the blank is still raised, so any earlier text
        // disappears from the view.
        if (!CanCreate || _series.Width <= 0 || _series.Height <= 0)
        {
            Outcome = string.Empty;
            Raise(nameof(Outcome));
            return;
        }

        var options = ReadOptions();
        var (width, height) = FfmpegTimelapseArguments.ResolveTargetSize(
            _series.Width, _series.Height, options.MaxLongSide, _capability.Encoder);
        // The double cast avoids integer division. For example, 100 frames at 30 fps gives 3.333
        // s, which shows as "3.3 s".
        var length = TimeSpan.FromSeconds((double)_series.Frames.Count / options.FramesPerSecond);

        Outcome = Localizer.Instance.Format("TimelapseDialog_OutcomeFormat",
            Duration(length), options.FramesPerSecond, width, height, _capability.Encoder ?? "?");
        Raise(nameof(Outcome));
    }

    private IReadOnlyList<string> Describe(List<TimelapseIssue> issues)
    {
        // The method group resolves to the static single-issue overload. With 15 issues, 12 lines
        // are shown plus one line reporting the remaining 3.
        var lines = issues.Take(IssueLinesShown).Select(Describe).ToList();
        if (issues.Count > IssueLinesShown)
        {
            lines.Add(Localizer.Instance.Format("TimelapseDialog_Issue_MoreFormat",
                issues.Count - IssueLinesShown));
        }
        return lines;
    }

    private static string Describe(TimelapseIssue issue)
    {
        var name = issue.FilePath is null ? string.Empty : Path.GetFileName(issue.FilePath);
        // The resource key is built from the enum member name, so every kind needs a matching
        // localization entry. DuplicateIndex takes no arguments, and SizeMismatch takes only the
        // actual value.
        var key = "TimelapseDialog_Issue_" + issue.Kind;
        return issue.Kind switch
        {
            TimelapseIssueKind.DuplicateIndex => Localizer.Tr(key),
            TimelapseIssueKind.SizeMismatch => Localizer.Instance.Format(key, issue.Actual ?? "?"),
            _ => Localizer.Instance.Format(key, name, issue.Expected ?? "?", issue.Actual ?? "?")
        };
    }

    /// <summary>
    /// The unit is chosen before rounding. So 59.96 s still renders as "60 s", while 90 s becomes
    /// "1.5 min".
    /// </summary>
    private static string Duration(TimeSpan value)
    {
        if (value.TotalSeconds < 60)
        {
            return $"{value.TotalSeconds:0.#} s";
        }
        if (value.TotalMinutes < 60)
        {
            return $"{value.TotalMinutes:0.#} min";
        }
        return $"{value.TotalHours:0.#} h";
    }

    private void CreateButton_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog stays open with Result still null.
        if (!CanCreate)
        {
            return;
        }

        Result = ReadOptions();
        // The options are passed as the window's dialog result and also kept in Result.
        Close(Result);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Dragging starts only on the left button, so other buttons on the custom title bar do not
        // move the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// CallerMemberName fills the name only when it is omitted. UpdateOutcome passes it explicitly
    /// because it is not the property's own setter.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
