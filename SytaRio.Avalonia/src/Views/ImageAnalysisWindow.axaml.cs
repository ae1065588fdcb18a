/*
 * Runs visual analysis on one image file and shows the resulting report: detected subjects,
 * composition and focus observations, a crop suggestion, edge-artifact findings and technical
 * details. When the window opens it starts loading a preview image without awaiting it, then
 * awaits the analysis; each runs under its own cancellation source, which Closing cancels and
 * OnClosed disposes. The window is its own DataContext, and its report text is exposed as
 * properties that raise PropertyChanged. Derived flags such as CanAutocrop and CanTrimEdges read
 * private busy, error and saving fields, so they must be re-raised whenever those fields change.
 * The Autocrop and Trim Edges actions each write a new output file and pass its path to
 * QueueAutocropForIndexing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class ImageAnalysisWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Full path of the analysed image. It is used for analysis, preview loading, trim input, log
    /// messages and the folder check in CloseIfFileUnderFolder.
    /// </summary>
    private readonly string _filePath;
    private readonly IVisualAnalysisService _visualAnalysisService;
    private readonly SytaRio.Services.VisualIntelligence.IAnalysisImageService _analysisImageService;
    private readonly ICatalogService _catalogService;
    private readonly SytaRio.Services.VisualIntelligence.IEdgeArtifactTrimService _edgeArtifactTrimService;
    private readonly SytaRio.Services.VisualIntelligence.IEdgeArtifactTrimSettingsStore _edgeArtifactTrimSettingsStore;
    /// <summary>
    /// One cancellation source per background operation, so cancelling or restarting one operation
    /// leaves the others running. Closing cancels all four and OnClosed disposes them.
    /// </summary>
    private CancellationTokenSource? _analysisCts;
    private CancellationTokenSource? _previewCts;
    private CancellationTokenSource? _autocropCts;
    private CancellationTokenSource? _edgeTrimCts;
    /// <summary>
    /// Bitmap currently shown in PreviewImage. It is owned here and disposed when it is replaced or
    /// when the window closes.
    /// </summary>
    private Bitmap? _previewBitmap;
    /// <summary>
    /// Crop suggestion and edge-artifact result from the last applied report. Autocrop and Trim
    /// Edges read these instead of the formatted text.
    /// </summary>
    private VisualCropSuggestion? _cropSuggestion;
    private EdgeArtifactAnalysis? _edgeArtifacts;
    /// <summary>
    /// Busy, saving and trimming flags feed the computed Can* and visibility properties. Those
    /// properties have no setters, so every change to a flag must be followed by the matching
    /// OnPropertyChanged calls.
    /// </summary>
    private bool _isBusy;
    private bool _isSavingAutocrop;
    private bool _isTrimmingEdges;
    private bool _isCropPreviewHeld;
    private bool _hasError;
    private string _statusText = string.Empty;
    private string _errorMessage = string.Empty;
    private int _progressPercent;
    private string _analysisVersion = string.Empty;
    private string _providerText = string.Empty;
    private string _createdText = string.Empty;
    private string _facesPresentText = string.Empty;
    private string _focusSummaryLine = string.Empty;
    private string _cropSummary = string.Empty;
    private string _cropMetrics = string.Empty;
    private string _cropReason = string.Empty;
    private string _cropExplanation = string.Empty;
    private string _summaryLine = string.Empty;
    private string _footerText = string.Empty;

    /// <summary>
    /// Only wires things up; no analysis starts until the Opened event fires.
    /// </summary>
    public ImageAnalysisWindow(
        string filePath,
        IVisualAnalysisService visualAnalysisService,
        SytaRio.Services.VisualIntelligence.IAnalysisImageService analysisImageService,
        ICatalogService catalogService,
        SytaRio.Services.VisualIntelligence.IEdgeArtifactTrimService edgeArtifactTrimService,
        SytaRio.Services.VisualIntelligence.IEdgeArtifactTrimSettingsStore edgeArtifactTrimSettingsStore)
    {
        // InitializeComponent must run before PreviewHost is used below, and setting DataContext
        // to this makes the XAML bindings resolve against the window's own properties.
        InitializeComponent();
        DataContext = this;

        _filePath = filePath;
        _visualAnalysisService = visualAnalysisService;
        _analysisImageService = analysisImageService;
        _catalogService = catalogService;
        _edgeArtifactTrimService = edgeArtifactTrimService;
        _edgeArtifactTrimSettingsStore = edgeArtifactTrimSettingsStore;
        FileName = Path.GetFileName(filePath);
        Title = L("ImageAnalysisWindow_Title_Format", FileName);
        StatusText = L("ImageAnalysisWindow_Status_Preparing");
        FooterText = L("ImageAnalysisWindow_Footer_Preparing");

        Opened += Window_Opened;
        Closing += Window_Closing;
        PreviewHost.PointerCaptureLost += PreviewHost_PointerCaptureLost;
    }

    public string FileName { get; } = string.Empty;

    public ObservableCollection<DisplaySubject> Subjects { get; } = [];

    public ObservableCollection<DisplayObservation> CompositionObservations { get; } = [];

    public ObservableCollection<DisplayObservation> FocusObservations { get; } = [];

    public ObservableCollection<DisplayObservation> EdgeArtifactObservations { get; } = [];

    public ObservableCollection<string> TechnicalDetails { get; } = [];

    public string SummaryLine
    {
        get => _summaryLine;
        private set => SetProperty(ref _summaryLine, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    public string AnalysisVersion
    {
        get => _analysisVersion;
        private set => SetProperty(ref _analysisVersion, value);
    }

    public string ProviderText
    {
        get => _providerText;
        private set => SetProperty(ref _providerText, value);
    }

    public string CreatedText
    {
        get => _createdText;
        private set => SetProperty(ref _createdText, value);
    }

    public string FacesPresentText
    {
        get => _facesPresentText;
        private set => SetProperty(ref _facesPresentText, value);
    }

    public string FocusSummaryLine
    {
        get => _focusSummaryLine;
        private set => SetProperty(ref _focusSummaryLine, value);
    }

    public string CropSummary
    {
        get => _cropSummary;
        private set => SetProperty(ref _cropSummary, value);
    }

    public string CropMetrics
    {
        get => _cropMetrics;
        private set => SetProperty(ref _cropMetrics, value);
    }

    public string CropReason
    {
        get => _cropReason;
        private set => SetProperty(ref _cropReason, value);
    }

    public string CropExplanation
    {
        get => _cropExplanation;
        private set => SetProperty(ref _cropExplanation, value);
    }

    /// <summary>
    /// Plain auto property with no notification, so ApplyReport raises its change by hand after
    /// assigning it.
    /// </summary>
    public string CropOverlayLabel { get; private set; } = L("ImageAnalysisWindow_CropOverlay_Label");

    public string FooterText
    {
        get => _footerText;
        private set => SetProperty(ref _footerText, value);
    }

    /// <summary>
    /// The three visibility flags are mutually exclusive only while busy and error are not both
    /// set: loading wins while busy, the error panel shows when _hasError is set, and the report
    /// shows otherwise.
    /// </summary>
    public bool IsLoadingVisible => _isBusy;

    public bool IsErrorVisible => _hasError;

    public bool IsReportVisible => !_isBusy && !_hasError;

    public bool HasNoSubjects => Subjects.Count == 0;

    public bool HasNoComposition => CompositionObservations.Count == 0;

    public bool HasNoFocus => FocusObservations.Count == 0;

    /// <summary>
    /// While busy the primary button reads Cancel but still just closes the window; the close path
    /// cancels every running operation.
    /// </summary>
    public string PrimaryActionText => _isBusy ? L("Common_Cancel") : L("Common_Close");

    /// <summary>
    /// HasUsableCropSuggestion is the final condition, so the button stays disabled until a report
    /// with a suitable crop has been applied and no save, trim or analysis is running.
    /// </summary>
    public bool CanAutocrop => !_isBusy && !_hasError && !_isSavingAutocrop && !_isTrimmingEdges && HasUsableCropSuggestion();

    public string AutocropButtonText => _isSavingAutocrop ? L("ImageAnalysisWindow_Autocrop_ButtonSaving") : L("ImageAnalysisWindow_Autocrop_Button");

    // Trim Edges lights up only when there is actually something to trim.
    public bool CanTrimEdges => !_isBusy && !_hasError && !_isSavingAutocrop && !_isTrimmingEdges
        && _edgeArtifacts is { HasTrim: true };

    public string TrimEdgesButtonText => _isTrimmingEdges ? L("ImageAnalysisWindow_TrimEdges_ButtonSaving") : L("ImageAnalysisWindow_TrimEdges_Button");

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Closes this window when its image lies in folderPath or is that path itself. For example,
    /// with folderPath "C:\Photos" a window for "C:\Photos\a.jpg" closes and returns true; one for
    /// "D:\a.jpg" stays open and returns false.
    /// </summary>
    public bool CloseIfFileUnderFolder(string folderPath)
    {
        if (!IsSameOrDescendantPath(_filePath, folderPath))
        {
            return false;
        }

        Close();
        return true;
    }

    /// <summary>
    /// Appending a separator to the root before the prefix test keeps "C:\Photos2\a.jpg" from
    /// counting as inside "C:\Photos". Comparison is ordinal and ignores case, and a null or blank
    /// argument gives false.
    /// </summary>
    private static bool IsSameOrDescendantPath(string candidatePath, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(rootPath))
        {
            return false;
        }

        var normalizedCandidate = NormalizePath(candidatePath);
        var normalizedRoot = NormalizePath(rootPath);
        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the path to absolute form and strips trailing separators, so "C:\Photos\" and
    /// "C:\Photos" compare equal.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Path.GetFullPath can throw on malformed input; in that case only whitespace and
            // trailing separators are removed, so the comparison still works on the raw text.
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Both sources are created before either task starts, so Closing can cancel them. The preview
    /// task is discarded rather than awaited so that it runs alongside the analysis; it catches its
    /// own exceptions.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e)
    {
        _previewCts = new CancellationTokenSource();
        _analysisCts = new CancellationTokenSource();

        _ = LoadAnalysisImageAsync(_previewCts.Token);
        await RunAnalysisAsync(_analysisCts.Token);
    }

    /// <summary>
    /// Only cancels here. Disposal waits for OnClosed so that awaiting code still sees a live token
    /// while it unwinds.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            _analysisCts?.Cancel();
            _previewCts?.Cancel();
            _autocropCts?.Cancel();
            _edgeTrimCts?.Cancel();
        }
        catch
        {
            // Ignore cancellation races during close.
        }
    }

    /// <summary>
    /// The image source is cleared before the bitmap is disposed, so the control never holds a
    /// disposed bitmap.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        PreviewImage.Source = null;
        _previewBitmap?.Dispose();
        _previewBitmap = null;

        _analysisCts?.Dispose();
        _analysisCts = null;

        _previewCts?.Dispose();
        _previewCts = null;

        _autocropCts?.Dispose();
        _autocropCts = null;

        _edgeTrimCts?.Dispose();
        _edgeTrimCts = null;

        base.OnClosed(e);
    }

    /// <summary>
    /// Dragging the custom title bar with the left button moves the window.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The preview size changes with the window state, so the crop overlay is recomputed.
    /// </summary>
    private void MaximizeRestoreButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        UpdateCropOverlay();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrimaryActionButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A second click cancels and replaces any earlier save source before starting a new one.
    /// ConfigureAwait(true) brings the continuation back to the UI thread, where FooterText and the
    /// notifications are set.
    /// </summary>
    private async void AutocropButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!HasUsableCropSuggestion())
        {
            return;
        }

        _autocropCts?.Cancel();
        _autocropCts?.Dispose();
        _autocropCts = new CancellationTokenSource();
        var ct = _autocropCts.Token;

        try
        {
            // Setting the flag and raising both properties disables the button and swaps its text
            // before the save starts.
            _isSavingAutocrop = true;
            FooterText = L("ImageAnalysisWindow_Autocrop_FooterSaving");
            OnPropertyChanged(nameof(CanAutocrop));
            OnPropertyChanged(nameof(AutocropButtonText));

            // The null-forgiving operators rely on the HasUsableCropSuggestion check at the top of
            // this method.
            var outputPath = await SaveAutocropAsync(_cropSuggestion!.CropRect!, ct).ConfigureAwait(true);
            QueueAutocropForIndexing(outputPath);
            FooterText = L("ImageAnalysisWindow_Autocrop_FooterSaved_Format", Path.GetFileName(outputPath));
        }
        catch (OperationCanceledException)
        {
            FooterText = L("ImageAnalysisWindow_Autocrop_FooterCancelled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save autocrop for {FilePath}", _filePath);
            FooterText = L("ImageAnalysisWindow_Autocrop_FooterFailed_Format", ex.Message);
            await ShowInfoAsync(L("ImageAnalysisWindow_Autocrop_FailedTitle"), string.IsNullOrWhiteSpace(ex.Message) ? L("ImageAnalysisWindow_Autocrop_FailedDefault") : ex.Message);
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the button is always re-enabled.
            _isSavingAutocrop = false;
            OnPropertyChanged(nameof(CanAutocrop));
            OnPropertyChanged(nameof(AutocropButtonText));
        }
    }

    /// <summary>
    /// Trims detected edge bands into a new file. It shows a cancelable progress window that shares
    /// this operation's cancellation source, so its cancel stops the trim.
    /// </summary>
    private async void TrimEdgesButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_edgeArtifacts is not { HasTrim: true })
        {
            return;
        }

        _edgeTrimCts?.Cancel();
        _edgeTrimCts?.Dispose();
        var cts = new CancellationTokenSource();
        _edgeTrimCts = cts;
        var ct = cts.Token;

        var progressWindow = new OperationProgressWindow(L("ImageAnalysisWindow_TrimEdges_ProgressTitle"), cts);
        progressWindow.SetCancelable(true);
        progressWindow.SetHint(L("ImageAnalysisWindow_TrimEdges_ProgressHint"));
        progressWindow.UpdateProgress(L("ImageAnalysisWindow_TrimEdges_ProgressStatus_Format", FileName), 0, 0);
        try
        {
            _isTrimmingEdges = true;
            FooterText = L("ImageAnalysisWindow_TrimEdges_FooterSaving");
            RaiseTrimProperties();

            // ShowDialog is not awaited, so the trim continues while the dialog is open; the
            // finally block closes it.
            progressWindow.ShowDialog(this);

            var settings = await _edgeArtifactTrimSettingsStore.LoadAsync(ct).ConfigureAwait(true);
            // The output path is derived from the source file name, then moved to a free name so
            // an existing file is not overwritten.
            var destination = SytaRio.Services.VisualIntelligence.EdgeArtifactOutputNaming
                .NextNonCollidingPath(SytaRio.Services.VisualIntelligence.EdgeArtifactOutputNaming.BuildResultPath(_filePath));
            // The trim and the handling of its outcome run inside the scope that BeginSelfWrite
            // returns for the destination. The scope is disposed on every exit, including the
            // early return below.
            using (_catalogService.BeginSelfWrite(destination))
            {
                var outcome = await _edgeArtifactTrimService.TrimAsync(_filePath, settings, destination, ct).ConfigureAwait(true);
                if (!outcome.Trimmed)
                {
                    // Re-decode said there was nothing (safe) to trim after all — refresh the
                    // panel so it stops promising a trim that would do nothing.
                    _edgeArtifacts = outcome.Analysis;
                    EdgeArtifactObservations.Clear();
                    foreach (var observation in BuildEdgeArtifactObservations(outcome.Analysis))
                    {
                        EdgeArtifactObservations.Add(DisplayObservation.From(observation));
                    }

                    FooterText = L("ImageAnalysisWindow_TrimEdges_FooterNothingToDo");
                    // Returning inside try still runs finally, which closes the progress window
                    // and resets the trimming flag.
                    return;
                }

                QueueAutocropForIndexing(outcome.OutputPath);
                FooterText = L("ImageAnalysisWindow_TrimEdges_FooterSaved_Format", Path.GetFileName(outcome.OutputPath));
            }
        }
        catch (OperationCanceledException)
        {
            FooterText = L("ImageAnalysisWindow_TrimEdges_FooterCancelled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to trim edge artifacts for {FilePath}", _filePath);
            FooterText = L("ImageAnalysisWindow_TrimEdges_FooterFailed_Format", ex.Message);
            await ShowInfoAsync(L("ImageAnalysisWindow_TrimEdges_FailedTitle"), string.IsNullOrWhiteSpace(ex.Message) ? L("ImageAnalysisWindow_TrimEdges_FailedDefault") : ex.Message);
        }
        finally
        {
            progressWindow.MarkCompleted();
            progressWindow.Close();
            _isTrimmingEdges = false;
            RaiseTrimProperties();
        }
    }

    /// <summary>
    /// CanAutocrop is raised too because it also depends on _isTrimmingEdges.
    /// </summary>
    private void RaiseTrimProperties()
    {
        OnPropertyChanged(nameof(CanTrimEdges));
        OnPropertyChanged(nameof(TrimEdgesButtonText));
        OnPropertyChanged(nameof(CanAutocrop));
    }

    /// <summary>
    /// Awaits the analysis service and applies the report. Cancellation and failure each leave
    /// their own footer text, and the busy state is cleared in every case.
    /// </summary>
    private async Task RunAnalysisAsync(CancellationToken ct)
    {
        try
        {
            SetBusy(true);

            // Progress is created on the UI thread, so its callback is posted back there and can
            // set bound properties directly.
            var progress = new Progress<SytaRio.Core.Models.VisualAnalysisProgress>(update =>
            {
                // A null Percent keeps the last value. For example, updates 40, null, 60 show 40,
                // 40, 60.
                ProgressPercent = update.Percent ?? ProgressPercent;
                StatusText = GetStageText(update.Stage);
                FooterText = StatusText;
            });

            var report = await _visualAnalysisService.AnalyzeImageAsync(_filePath, progress, ct).ConfigureAwait(true);
            ApplyReport(report);

            StatusText = L("ImageAnalysisWindow_Status_Completed");
            FooterText = L("ImageAnalysisWindow_Footer_Completed");
        }
        catch (OperationCanceledException)
        {
            // When the window has already closed, cancellation is expected and the UI is left
            // alone.
            if (!IsLoaded)
            {
                return;
            }

            FooterText = L("ImageAnalysisWindow_Footer_Cancelled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Image analysis failed for {FilePath}", _filePath);
            // Setting _hasError switches the view from the report to the error panel; a blank
            // exception message falls back to a default text.
            _hasError = true;
            ErrorMessage = string.IsNullOrWhiteSpace(ex.Message) ? L("ImageAnalysisWindow_Error_Default") : ex.Message;
            FooterText = L("ImageAnalysisWindow_Footer_Failed");
            RaiseStateProperties();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Gets or creates the analysis image, decodes it off the UI thread, then swaps it into the
    /// preview on the UI thread.
    /// </summary>
    private async Task LoadAnalysisImageAsync(CancellationToken ct)
    {
        try
        {
            // ConfigureAwait(false) keeps the file preparation and decoding off the UI thread;
            // only the swap below needs to be marshalled back.
            using var preparedImage = await _analysisImageService.GetOrCreateAsync(_filePath, ct).ConfigureAwait(false);
            var imagePath = preparedImage.AnalysisImagePath;
            var bitmap = await Task.Run(() => new Bitmap(imagePath), ct).ConfigureAwait(false);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The new bitmap is assigned before the old one is disposed, so the control always
                // points at a live bitmap.
                var oldBitmap = _previewBitmap;
                _previewBitmap = bitmap;
                PreviewImage.Source = bitmap;
                UpdateCropOverlay();
                oldBitmap?.Dispose();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed preview is only logged; the report can still show without an image.
            Log.Warning(ex, "Failed to load analysis image preview for {FilePath}", _filePath);
        }
    }

    /// <summary>
    /// Copies a finished report into bound properties and collections. It clears _hasError first
    /// because a successful report overrides any earlier error.
    /// </summary>
    private void ApplyReport(VisualAnalysisReport report)
    {
        _hasError = false;
        AnalysisVersion = report.AnalysisVersion;
        ProviderText = report.UsedGpu
            ? L("ImageAnalysisWindow_Provider_GpuFormat", report.ExecutionProvider)
            : report.ExecutionProvider;
        // The creation time is stored in UTC and shown in local time using the short date-time
        // pattern "g".
        CreatedText = report.CreatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        FacesPresentText = report.HasFaces ? L("ImageAnalysisWindow_FacePresence_Yes") : L("ImageAnalysisWindow_FacePresence_No");
        SummaryLine = L(
            "ImageAnalysisWindow_Summary_Format",
            report.SourceWidth,
            report.SourceHeight,
            report.AnalysisWidth,
            report.AnalysisHeight);
        FocusSummaryLine = FormatFocusSummary(report.FocusSummary);

        // Each collection is cleared and refilled, never replaced, because the properties are
        // get-only and bindings keep the same instances.
        Subjects.Clear();
        foreach (var subject in report.Subjects)
        {
            Subjects.Add(new DisplaySubject(
                subject.IsPrimary ? L("ImageAnalysisWindow_Subject_Primary_Format", subject.Label) : subject.Label,
                BuildSubjectDetail(subject),
                $"{subject.Confidence:P0}"));
        }

        CompositionObservations.Clear();
        foreach (var observation in report.CompositionObservations)
        {
            CompositionObservations.Add(DisplayObservation.From(observation));
        }

        FocusObservations.Clear();
        foreach (var observation in report.FocusObservations)
        {
            FocusObservations.Add(DisplayObservation.From(observation));
        }

        CropSummary = FormatCropSummary(report.CropSuggestion);
        CropMetrics = FormatCropMetrics(report.CropSuggestion);
        CropReason = FormatCropReason(report.CropSuggestion);
        CropExplanation = report.CropSuggestion?.Explanation ?? string.Empty;
        CropOverlayLabel = FormatCropOverlayLabel(report.CropSuggestion);
        // The raw suggestion and edge result are kept after formatting because the Autocrop and
        // Trim Edges actions need them.
        _cropSuggestion = report.CropSuggestion;
        _edgeArtifacts = report.EdgeArtifacts;

        EdgeArtifactObservations.Clear();
        foreach (var observation in BuildEdgeArtifactObservations(report.EdgeArtifacts))
        {
            EdgeArtifactObservations.Add(DisplayObservation.From(observation));
        }

        TechnicalDetails.Clear();
        foreach (var detail in report.TechnicalDetails)
        {
            TechnicalDetails.Add(detail);
        }

        // Raised only after every field and collection is filled, so dependent flags are evaluated
        // against the complete report.
        RaiseStateProperties();
        OnPropertyChanged(nameof(CropOverlayLabel));
        UpdateCropOverlay();
    }

    // Builds Trim Edges panel entries. Nothing here triggers the trim.
    private static IEnumerable<VisualObservation> BuildEdgeArtifactObservations(EdgeArtifactAnalysis? analysis)
    {
        // Always yields at least one entry. A null analysis is treated the same as NotAnalyzed.
        if (analysis is null || analysis.Status == EdgeArtifactStatus.NotAnalyzed)
        {
            yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_NotAnalyzed"));
            yield break;
        }

        switch (analysis.Status)
        {
            case EdgeArtifactStatus.Unsupported:
                yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_Unsupported"));
                yield break;
            case EdgeArtifactStatus.None:
                yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_None"));
                yield break;
            // Bands were found, but at least one is thicker than the allowed limit, so the result
            // is a warning rather than an offer to trim.
            case EdgeArtifactStatus.ExceedsLimit:
            {
                // A missing blocking band falls back to Top, thickness 0 and the analysis-wide
                // per-side pixel limit, so the message can still be built.
                var blocking = analysis.BlockingBand;
                yield return Warning(L(
                    "ImageAnalysisWindow_EdgeArtifacts_Exceeds_Format",
                    FormatSideName(blocking?.Side ?? EdgeArtifactSide.Top),
                    blocking?.ThicknessPixels ?? 0,
                    blocking?.LimitPixels ?? analysis.MaxTrimPixelsPerSide));
                yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_ExceedsHint"));

                var bandLine = FormatBandList(analysis);
                // Skipped when the band list is empty, which is the case when the analysis has no
                // bands.
                if (bandLine is { Length: > 0 })
                {
                    yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_Bands_Format", bandLine));
                }

                yield break;
            }
            default: // Artifacts (safe to trim)
                // Every status not handled above reaches this branch. It lists the bands, then the
                // result size and the per-side limits, with the percent limit shown to at most two
                // decimals (12.5 shows as "12.5", 10 as "10").
                yield return Info(L("ImageAnalysisWindow_EdgeArtifacts_Found_Format", FormatBandList(analysis) ?? string.Empty));
                yield return Info(L(
                    "ImageAnalysisWindow_EdgeArtifacts_Result_Format",
                    analysis.ResultWidth,
                    analysis.ResultHeight,
                    analysis.MaxTrimPixelsPerSide,
                    analysis.MaxTrimPercentPerSide.ToString("0.##", CultureInfo.CurrentCulture)));
                yield break;
        }
    }

    /// <summary>
    /// Small factories that set only the severity and message of an observation.
    /// </summary>
    private static VisualObservation Info(string message) => new()
    {
        Severity = VisualObservationSeverity.Info,
        Message = message
    };

    private static VisualObservation Warning(string message) => new()
    {
        Severity = VisualObservationSeverity.Warning,
        Message = message
    };

    /// <summary>
    /// Formats each band as side, pixel thickness and whole-percent confidence, then joins the
    /// entries with the separator text; no bands gives an empty string.
    /// </summary>
    private static string? FormatBandList(EdgeArtifactAnalysis analysis)
    {
        return string.Join(
            L("ImageAnalysisWindow_EdgeArtifacts_BandSeparator"),
            analysis.Bands.Select(band => L(
                "ImageAnalysisWindow_EdgeArtifacts_Band_Format",
                FormatSideName(band.Side),
                band.ThicknessPixels,
                band.Confidence.ToString("P0", CultureInfo.CurrentCulture))));
    }

    /// <summary>
    /// Top and any side value not listed here both map to the Top text.
    /// </summary>
    private static string FormatSideName(EdgeArtifactSide side) => side switch
    {
        EdgeArtifactSide.Bottom => L("ImageAnalysisWindow_EdgeArtifacts_Side_Bottom"),
        EdgeArtifactSide.Left => L("ImageAnalysisWindow_EdgeArtifacts_Side_Left"),
        EdgeArtifactSide.Right => L("ImageAnalysisWindow_EdgeArtifacts_Side_Right"),
        _ => L("ImageAnalysisWindow_EdgeArtifacts_Side_Top"),
    };

    /// <summary>
    /// Human is checked before animal, so a subject flagged as both is described as human.
    /// </summary>
    private static string BuildSubjectDetail(VisualDetectedSubject subject)
    {
        if (subject.IsHuman)
        {
            return L("ImageAnalysisWindow_Subject_Detail_Human");
        }

        if (subject.IsAnimal)
        {
            return L("ImageAnalysisWindow_Subject_Detail_Animal");
        }

        return L("ImageAnalysisWindow_Subject_Detail_Object");
    }

    /// <summary>
    /// Omission by constraints is checked before the rectangle, so an omitted suggestion reports
    /// that even if it has a crop rect. A null suggestion, a null rect and an empty rect all give
    /// the "none" text.
    /// </summary>
    private static string FormatCropSummary(VisualCropSuggestion? suggestion)
    {
        if (suggestion is null)
        {
            return L("ImageAnalysisWindow_CropSummary_None");
        }

        if (suggestion.OmittedByConstraints)
        {
            return L("ImageAnalysisWindow_CropSummary_Omitted");
        }

        var crop = suggestion.CropRect;
        if (crop is null || crop.IsEmpty)
        {
            return L("ImageAnalysisWindow_CropSummary_None");
        }

        // Coordinates are shown with two decimals in the current culture; for example, X 0.1234
        // becomes "0.12", or "0,12" in a culture that uses a comma as the decimal separator.
        return L(
            "ImageAnalysisWindow_CropSummary_Format",
            crop.X.ToString("0.00", CultureInfo.CurrentCulture),
            crop.Y.ToString("0.00", CultureInfo.CurrentCulture),
            crop.Width.ToString("0.00", CultureInfo.CurrentCulture),
            crop.Height.ToString("0.00", CultureInfo.CurrentCulture));
    }
}
