/*
 * Handles four main-window jobs: keeping the selected gallery tile in view, search-code
 * autocompletion, building a timelapse from selected stills, and application update checks. Grid
 * helpers find the repeater holding an image, ask its GalleryGridLayout for a column count and
 * scroll MainScrollViewer by arithmetic on the layout's minimum sizes. Text, caret and key events
 * on the search box drive one popup through RefreshSearchCompletion and AcceptSearchCompletion,
 * which share _searchCompletion and the _suppressSearchCompletionRefresh flag. The timelapse flow
 * runs a capability check, reserves paths in _timelapseInFlight, analyzes, shows the options
 * dialog, encodes and refreshes, releasing the reservation in a finally block. Update checks are
 * serialized by _isUpdateCheckInProgress and stop once shutdownRunning is set.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;
using SytaRio.Services;
using SytaRio.Services.Timelapse;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using MenuItem = Avalonia.Controls.MenuItem;
using ComboBox = Avalonia.Controls.ComboBox;
using TextBlock = Avalonia.Controls.TextBlock;
using SearchCompletionResult = SytaRio.Services.SearchCodeCompletionResult;
using CommunityToolkit.Mvvm.Input;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefers the repeater that shows the selected image and falls back to the first visible
    /// repeater with a width. The grid layout then computes columns from that width; without a
    /// usable grid layout the approximate count from GetApproximateItemsPerRow is returned instead.
    /// </summary>
    private int GetGridItemsPerRow(MainWindowViewModel viewModel)
    {
        // Pick the row that contains the selected image (falls back to first image repeater)
        var selectedImage = viewModel.SelectedImage;
        // FindImageRepeaterSlot yields a null repeater when the image is in no visible repeater,
        // so the fallback also covers a selection that is currently hidden.
        var repeater = (selectedImage is not null
                ? FindImageRepeaterSlot(selectedImage).Repeater
                : null)
            ?? imageRepeaters.FirstOrDefault(r => r.IsEffectivelyVisible && r.Bounds.Width > 0);

        // A zero width or zero minimum item width leaves nothing to divide into columns, so those
        // cases use the approximation.
        if (repeater?.Layout is GalleryGridLayout gridLayout &&
            gridLayout.MinItemWidth > 0 &&
            repeater.Bounds.Width > 0)
        {
            return gridLayout.GetColumnCount(repeater.Bounds.Width, repeater.ItemsSourceView?.Count ?? 0);
        }

        return GetApproximateItemsPerRow(viewModel);
    }

    private void ScrollSelectedImageIntoView()
    {
        // The selected image is captured here, so the posted scroll targets this image even if the
        // selection changes before it runs.
        if (DataContext is not MainWindowViewModel viewModel ||
            viewModel.SelectedImage is not { } selectedImage)
        {
            return;
        }

        // Run after layout updates so the tile is in place.
        Dispatcher.UIThread.Post(() => ScrollImageIntoView(selectedImage), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Places the tile by arithmetic rather than by reading a realized element: row index times
    /// (minimum item height plus minimum row spacing), offset by the repeater's position in the
    /// scroll viewer. It then scrolls only as far as needed, with an 8 pixel margin.
    /// </summary>
    private void ScrollImageIntoView(ImageFileItem image)
    {
        var (repeater, slotIndex) = FindImageRepeaterSlot(image);
        // Bails out when the image is not found (index -1), the viewport is not measured yet, or
        // the layout sizes or repeater width are unset.
        if (repeater?.Layout is not GalleryGridLayout gridLayout ||
            slotIndex < 0 ||
            MainScrollViewer.Viewport is not { Height: > 0 } viewport ||
            gridLayout.MinItemWidth <= 0 ||
            gridLayout.MinItemHeight <= 0 ||
            repeater.Bounds.Width <= 0)
        {
            return;
        }

        var columns = gridLayout.GetColumnCount(repeater.Bounds.Width, repeater.ItemsSourceView?.Count ?? 0);
        // Example: slot 10 with 4 columns is row 2; with item height 150 and row spacing 10 the
        // tile top is 2 * 160 = 320 below the repeater's top.
        var rows = slotIndex / columns;

        var topRelativeToRepeater = rows * (gridLayout.MinItemHeight + gridLayout.MinRowSpacing);
        // The repeater's origin in scroll viewer coordinates already reflects the current offset,
        // so a negative Y lies above the visible area. No result means no transform between the
        // two visuals exists.
        if (repeater.TranslatePoint(new Point(0, 0), MainScrollViewer) is not { } repeaterTopLeft)
        {
            return;
        }

        var itemTop = repeaterTopLeft.Y + topRelativeToRepeater;
        var itemBottom = itemTop + gridLayout.MinItemHeight;

        var deltaY = 0d;
        // Example: a tile top at -50 gives deltaY -58 and scrolls up; a bottom at 700 in a 600
        // high viewport gives deltaY 108 and scrolls down. A tile fully inside the viewport leaves
        // the offset untouched.
        if (itemTop < 0)
        {
            deltaY = itemTop - 8;
        }
        else if (itemBottom > viewport.Height)
        {
            deltaY = itemBottom - viewport.Height + 8;
        }
        else
        {
            return;
        }

        // Math.Max keeps the upper bound at zero when content is shorter than the viewport, since
        // Math.Clamp throws when its maximum is below its minimum.
        var maxOffset = Math.Max(0, MainScrollViewer.Extent.Height - viewport.Height);
        MainScrollViewer.Offset = MainScrollViewer.Offset.WithY(
            Math.Clamp(MainScrollViewer.Offset.Y + deltaY, 0, maxOffset));
    }

    /// <summary>
    /// Scans visible repeaters in order and returns the first that contains the image. A grouped
    /// repeater is searched through its group's Images as an IList; if that list is not an IList
    /// the index is -1. Any other repeater is searched in the window view model's flat Images list.
    /// </summary>
    private (ItemsRepeater? Repeater, int Index) FindImageRepeaterSlot(ImageFileItem image)
    {
        foreach (var repeater in imageRepeaters)
        {
            if (!repeater.IsEffectivelyVisible)
            {
                continue;
            }

            var slotIndex = repeater.DataContext is ImageGroupViewModel group
                ? (group.Images as System.Collections.IList)?.IndexOf(image) ?? -1
                : DataContext is MainWindowViewModel vm
                    ? vm.Images.IndexOf(image)
                    : -1;

            if (slotIndex >= 0)
            {
                return (repeater, slotIndex);
            }
        }

        return (null, -1);
    }

    private async void RemoveWeakAiResultsMenuItem_Click(object? sender, RoutedEventArgs e)
        => await RemoveWeakAiFromSelectedAsync();

    /// <summary>
    /// Caret and selection changes on the search box, and the search bar being hidden, are what
    /// keep the completion popup in step.
    /// </summary>
    private void InitializeSearchCompletion()
    {
        if (SearchQueryTextBox is not null)
        {
            SearchQueryTextBox.PropertyChanged += SearchQueryTextBox_PropertyChanged;
        }

        if (SearchBarBorder is not null)
        {
            SearchBarBorder.PropertyChanged += SearchBar_PropertyChanged;
        }
    }

    /// <summary>
    /// Text edits come through SearchQueryTextBox_TextChanged, so only caret and selection
    /// properties are routed here.
    /// </summary>
    private void SearchQueryTextBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.CaretIndexProperty
            || e.Property == TextBox.SelectionStartProperty
            || e.Property == TextBox.SelectionEndProperty)
        {
            SearchQueryTextBox_CaretMoved();
        }
    }

    private void SearchBar_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Hiding the search bar closes the popup and drops the stored completion, so nothing can
        // be accepted while it is hidden.
        if (e.Property == Visual.IsVisibleProperty && !e.GetNewValue<bool>())
        {
            CloseSearchCompletion();
        }
    }

    /// <summary>
    /// AcceptSearchCompletion sets the flag before writing the text box, so the TextChanged from
    /// its own write closes the popup instead of suggesting again. The flag is reset here, so the
    /// user's next edit refreshes normally.
    /// </summary>
    private void SearchQueryTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressSearchCompletionRefresh)
        {
            _suppressSearchCompletionRefresh = false;
            CloseSearchCompletion();
        }
        else
        {
            RefreshSearchCompletion();
        }
    }

    /// <summary>
    /// Moving the caret only updates a popup that is already open; it never opens one.
    /// </summary>
    private void SearchQueryTextBox_CaretMoved()
    {
        if (SearchCompletionPopup?.IsOpen == true)
        {
            RefreshSearchCompletion();
        }
    }

    /// <summary>
    /// Clearing _searchCompletion makes AcceptSearchCompletion do nothing until the next refresh
    /// stores a result.
    /// </summary>
    private void CloseSearchCompletion()
    {
        if (SearchCompletionPopup is not null)
        {
            SearchCompletionPopup.IsOpen = false;
        }

        _searchCompletion = null;
    }

    /// <summary>
    /// Asks SearchCodeCompletion for suggestions at the caret. A null result hides the popup;
    /// otherwise the result is kept for its replace range and value flag, rows are rebuilt, and the
    /// first row is selected so Tab or Enter accepts it at once.
    /// </summary>
    private void RefreshSearchCompletion()
    {
        if (SearchQueryTextBox is null
            || SearchCompletionPopup is null
            || SearchCompletionList is null)
        {
            return;
        }

        var completion = SearchCodeCompletion.Suggest(
            SearchQueryTextBox.Text,
            SearchQueryTextBox.CaretIndex,
            12);
        if (completion is null)
        {
            SearchCompletionPopup.IsOpen = false;
            _searchCompletion = null;
            return;
        }

        _searchCompletion = completion;
        SearchCompletionList.ItemsSource = completion.Codes
            .Select(code => new SearchCompletionRow(code))
            .ToList();
        SearchCompletionList.SelectedIndex = 0;
        SearchCompletionPopup.IsOpen = true;
    }

    /// <summary>
    /// Keys are intercepted only while the popup is open; otherwise they reach the text box
    /// unchanged. Handled stops Up and Down from moving the caret and Enter or Tab from acting on
    /// the box. Escape only closes the popup.
    /// </summary>
    private void SearchQueryTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (SearchCompletionPopup is null
            || !SearchCompletionPopup.IsOpen
            || SearchCompletionList is null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                MoveSearchCompletion(SearchCompletionList, -1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveSearchCompletion(SearchCompletionList, 1);
                e.Handled = true;
                break;
            case Key.Tab:
            case Key.Enter:
                AcceptSearchCompletion();
                e.Handled = true;
                break;
            case Key.Escape:
                SearchCompletionPopup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Wraps around both ends. Example with 5 items: index 0 moving up gives -1, and ((-1 % 5) + 5)
    /// % 5 = 4 selects the last row; index 4 moving down gives 5 % 5 = 0.
    /// </summary>
    private static void MoveSearchCompletion(ListBox list, int delta)
    {
        var count = list.ItemCount;
        if (count == 0)
        {
            return;
        }

        var index = list.SelectedIndex + delta;
        list.SelectedIndex = ((index % count) + count) % count;
    }

    private void SearchCompletionList_Accepted(object? sender, TappedEventArgs e)
    {
        // Taps that land outside any ListBoxItem, such as empty list area, do not accept.
        if (e.Source is not Visual v
            || v.FindAncestorOfType<ListBoxItem>(includeSelf: true) is null)
        {
            return;
        }

        AcceptSearchCompletion();
    }

    /// <summary>
    /// Splices the chosen field into the query over the stored replace range. The range is clamped
    /// to the current text; for example, text "ab cd" with start 3 and length 5 keeps start 3 and
    /// clamps length to 2. With HasValue only the field code is inserted, caret after it and
    /// nothing selected; otherwise the printed template brings its own caret and selection offsets.
    /// </summary>
    private void AcceptSearchCompletion()
    {
        if (SearchQueryTextBox is null
            || SearchCompletionPopup is null
            || _searchCompletion is null
            || SearchCompletionList?.SelectedItem is not SearchCompletionRow row)
        {
            return;
        }

        var text = SearchQueryTextBox.Text ?? string.Empty;
        var replaceStart = Math.Clamp(_searchCompletion.ReplaceStart, 0, text.Length);
        var replaceLength = Math.Clamp(_searchCompletion.ReplaceLength, 0, text.Length - replaceStart);
        var insertion = _searchCompletion.HasValue
            ? new SearchFieldInsertion(
                SearchExpressionPrinter.PrintFieldCode(row.Field),
                SearchExpressionPrinter.PrintFieldCode(row.Field).Length,
                0)
            : SearchExpressionPrinter.PrintFieldTemplate(row.Field);
        SearchCompletionPopup.IsOpen = false;
        _searchCompletion = null;

        var replacement = text.Substring(0, replaceStart)
            + insertion.Text
            + text.Substring(replaceStart + replaceLength);
        // Setting Text to an equal value raises no TextChanged, so the flag is set only on a real
        // change; a flag left set would swallow the refresh on the user's next edit.
        _suppressSearchCompletionRefresh = replacement != text;
        SearchQueryTextBox.Text = replacement;
        // Offsets are relative to the insertion. Example: replace start 4, SelectionStart 6 and
        // SelectionLength 3 put the caret at 10 and select 10 to 13.
        var caret = replaceStart + insertion.SelectionStart;
        SearchQueryTextBox.CaretIndex = caret;
        SearchQueryTextBox.SelectionStart = caret;
        SearchQueryTextBox.SelectionEnd = caret + insertion.SelectionLength;
        SearchQueryTextBox.Focus();
    }

    private void UpdateTimelapseMenuVisibility(IReadOnlyList<ImageFileItem>? selected)
    {
        // Timelapse applies to still images only; at least two candidates are needed.
        if (PreviewCtxTimelapse is null)
        {
            return;
        }

        // A null selection counts as zero candidates and hides the item.
        var candidates = selected?.Count(IsTimelapseCandidate) ?? 0;
        PreviewCtxTimelapse.IsVisible = candidates >= 2;
    }

    private static bool IsTimelapseCandidate(ImageFileItem item)
    {
        // Items with a blank path or a video path are excluded before the astro check.
        if (string.IsNullOrWhiteSpace(item.FilePath)
            || MediaFileSupport.IsVideoPath(item.FilePath))
        {
            return false;
        }

        // Astro files are never timelapse frames.
        return !MediaFileSupport.IsAstroPath(item.FilePath);
    }

    private async void TimelapseMenuItem_Click(object? sender, RoutedEventArgs e)
        => await CreateTimelapseFromSelectionAsync();

    /// <summary>
    /// Runs the timelapse job end to end; every early exit either reports through
    /// ReportPendingOrError or returns silently after a cancelled or empty progress phase. Analysis
    /// and encoding run inside RunWithProgressWindowAsync and assign their results through
    /// closures, and the series from analysis feeds the options dialog and then the encoder.
    /// </summary>
    private async Task CreateTimelapseFromSelectionAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Paid feature: gate before analysis and the dialog.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "core"))
        {
            return;
        }

        // Ordered, deduplicated, supported-still selection (video/astro excluded).
        var sources = viewModel.GetSelectedImages()
            .Where(IsTimelapseCandidate)
            .Select(item => item.FilePath)
            .Distinct(TimelapsePathComparer)
            .ToList();

        // The count is taken after deduplication, so one file selected twice is not enough.
        if (sources.Count < 2)
        {
            ReportPendingOrError(Localizer.Tr("MainWindow_Timelapse_SelectTwo"));
            return;
        }

        var serviceProvider = App.Services;
        var timelapseService = serviceProvider?.GetService<ITimelapseService>();
        var catalogService = serviceProvider?.GetService<ICatalogService>();
        if (timelapseService is null || catalogService is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindow_Timelapse_Unavailable"));
            return;
        }

        TimelapseEncoderCapability? capability = null;
        // The capability is assigned inside the action; a false return or a null capability ends
        // the flow without a message.
        var capabilityCheckCompleted = await RunWithProgressWindowAsync(
            Localizer.Tr("MainWindow_Timelapse_Title"),
            Localizer.Tr("MainWindow_Timelapse_Checking"),
            totalSteps: 0,
            isCancelable: true,
            hint: null,
            action: async (_, ct) => capability = await timelapseService.GetEncoderCapabilityAsync(ct).ConfigureAwait(true));

        if (!capabilityCheckCompleted || capability is null)
        {
            return;
        }

        if (!capability.Available)
        {
            ReportPendingOrError(Localizer.TrFormat(
                "MainWindow_Timelapse_NoEncoderFormat",
                capability.Reason ?? string.Empty));
            return;
        }

        // Reserve selection paths atomically on the UI thread so two interleaved invocations
        // cannot both encode the same frames concurrently. No await between reserve and the
        // try, so release is guaranteed.
        var reserved = sources.Where(_timelapseInFlight.Add).ToList();
        // Add returns false for a path another run already holds, so any shortfall means overlap.
        // Only paths this call added are in reserved, so undoing them leaves the other run's
        // reservation intact. The paths are added during ToList.
        if (reserved.Count != sources.Count)
        {
            foreach (var path in reserved)
            {
                _timelapseInFlight.Remove(path);
            }

            ReportPendingOrError(Localizer.Tr("MainWindow_Timelapse_Busy"));
            return;
        }

        try
        {
            TimelapseSeries? series = null;

            // Phase 1: load and analyze the selected frames.
            var analysisCompleted = await RunWithProgressWindowAsync(
                Localizer.Tr("MainWindow_Timelapse_Title"),
                Localizer.Tr("MainWindow_Timelapse_Checking"),
                totalSteps: sources.Count,
                isCancelable: true,
                hint: null,
                action: async (progress, ct) =>
                {
                    var ordering = new Progress<TimelapseProgress>(p => progress.Report(MapTimelapseProgress(p)));
                    series = await timelapseService
                        .AnalyzeSeriesAsync(sources, ordering, ct)
                        .ConfigureAwait(true);
                });
            // An incomplete or empty analysis returns here, and the finally block still releases
            // the reserved paths.
            if (!analysisCompleted || series is null)
            {
                return;
            }

            // The output name is derived from the first frame and made non-colliding.
            var firstFramePath = series.Frames.Count > 0 ? series.Frames[0].FilePath : sources[0];
            var outputPath = TimelapseOutputNaming.NextNonCollidingPath(
                TimelapseOutputNaming.BuildResultPath(firstFramePath),
                null);

            var dialog = new TimelapseDialog(series, capability, outputPath);
            var options = await dialog.ShowDialog<TimelapseOptions?>(this);
            // A null result from the dialog and a series that cannot be encoded both stop here
            // before any output is written.
            if (options is null || !series.CanEncode)
            {
                return;
            }

            // Phase 2: encode with the determinate bar.
            TimelapseResult? result = null;
            // Both scopes cover only the encoding phase and are disposed before RefreshAsync runs.
            using (viewModel.BeginFolderWatcherSuppression())
            using (catalogService.BeginSelfWrite(outputPath))
            {
                // The boolean from the progress window is not used; a null result below is what
                // stops the flow.
                await RunWithProgressWindowAsync(
                    Localizer.Tr("MainWindow_Timelapse_Title"),
                    Localizer.Tr("MainWindow_Timelapse_Encoding"),
                    totalSteps: series.Frames.Count,
                    isCancelable: true,
                    hint: Localizer.Tr("MainWindow_Timelapse_Hint"),
                    action: async (progress, ct) =>
                    {
                        var encoding = new Progress<TimelapseProgress>(p => progress.Report(MapTimelapseProgress(p)));
                        result = await timelapseService
                            .EncodeAsync(series, options, outputPath, encoding, ct)
                            .ConfigureAwait(true);
                    });
            }

            if (result is null)
            {
                return;
            }

            // Rebuild so the new artifact appears.
            await viewModel.RefreshAsync();

            ReportPendingOrError(Localizer.TrFormat(
                "MainWindow_Timelapse_CompletedFormat",
                Path.GetFileName(result.OutputPath),
                result.FrameCount,
                result.Width,
                result.Height,
                result.FramesPerSecond));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Timelapse failed");
            ReportPendingOrError(Localizer.TrFormat("MainWindow_Timelapse_FailedFormat", ex.Message));
        }
        finally
        {
            foreach (var path in reserved)
            {
                _timelapseInFlight.Remove(path);
            }
        }
    }

    // Maps service-level timelapse progress to progress-window updates.
    private static OperationProgressUpdate MapTimelapseProgress(TimelapseProgress p)
    {
        // While analyzing, Completed + 1 names the frame in progress: Completed 0 of 10 reads as 1
        // of 10. While encoding, Completed is shown as is. Any other phase shows the finalizing
        // text.
        var file = p.CurrentFile ?? string.Empty;
        var message = p.Phase switch
        {
            TimelapsePhase.Analyzing => Localizer.TrFormat("MainWindow_Timelapse_CheckingFormat", p.Completed + 1, p.Total, file),
            TimelapsePhase.Encoding => Localizer.TrFormat("MainWindow_Timelapse_EncodingFormat", p.Completed, p.Total, file),
            _ => Localizer.Tr("MainWindow_Timelapse_Finalizing")
        };
        return new OperationProgressUpdate(message, p.Completed, p.Total);
    }


    /// <summary>
    /// Forces a check and shows a dialog for every outcome.
    /// </summary>
    public Task CheckForUpdatesInteractiveAsync()
    {
        return CheckForApplicationUpdatesAsync(force: true, showResult: true);
    }

    /// <summary>
    /// Waits out the startup delay and skips the check if the window is no longer visible. The
    /// check is unforced and silent, and exceptions are only logged at warning level.
    /// </summary>
    private async Task CheckForApplicationUpdatesOnStartupAsync()
    {
        try
        {
            await Task.Delay(AutomaticUpdateCheckStartupDelay);
            if (!IsVisible)
            {
                return;
            }

            await CheckForApplicationUpdatesAsync(force: false, showResult: false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UPDATE-UI] Background update check failed.");
        }
    }

    /// <summary>
    /// Only one check runs at a time; a second call during a check or during shutdown returns at
    /// once. Without an update service, the not-configured dialog appears only when results are
    /// shown. force selects an unconditional check, otherwise the service's due check runs. Dialogs
    /// for up-to-date, disabled, not configured and failed appear only with showResult, while an
    /// available update is always shown.
    /// </summary>
    private async Task CheckForApplicationUpdatesAsync(bool force, bool showResult)
    {
        if (_isUpdateCheckInProgress || shutdownRunning)
        {
            return;
        }

        var updateService = App.Services?.GetService<IApplicationUpdateService>();
        if (updateService is null)
        {
            if (showResult)
            {
                await ShowUpdateInfoDialogAsync(
                    Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                    Localizer.Tr("MainWindow_Dialog_UpdateCheck_NotConfigured"));
            }

            return;
        }

        _isUpdateCheckInProgress = true;
        try
        {
            if (showResult &&
                DataContext is MainWindowViewModel viewModel)
            {
                viewModel.StatusMessage = Localizer.Tr("MainWindow_Status_UpdateCheck_Running");
            }

            var result = force
                ? await updateService.CheckForUpdatesAsync(force: true)
                : await updateService.CheckForUpdatesIfDueAsync();

            // Shutdown can begin during the await, so it is checked again before any dialog opens.
            if (result is null || shutdownRunning)
            {
                return;
            }

            switch (result.Status)
            {
                // An available status with no update object matches no case and shows nothing.
                case ApplicationUpdateCheckStatus.UpdateAvailable when result.Update is not null:
                    // Windows gets the dialog that is given the update service; other systems get
                    // a notify-only dialog.
                    if (OperatingSystem.IsWindows())
                    {
                        await ShowApplicationUpdateAvailableAsync(updateService, result.Update);
                    }
                    else
                    {
                        await ShowApplicationUpdateAvailableNotifyOnlyAsync(result.Update);
                    }
                    break;
                case ApplicationUpdateCheckStatus.UpToDate:
                    if (showResult)
                    {
                        await ShowUpdateInfoDialogAsync(
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                            Localizer.TrFormat(
                                "MainWindow_Dialog_UpdateCheck_UpToDateFormat",
                                ApplicationUpdateVersionText.Describe(result.CurrentVersion, result.CurrentBuildStamp)));
                    }
                    break;
                case ApplicationUpdateCheckStatus.Disabled:
                    if (showResult)
                    {
                        await ShowUpdateInfoDialogAsync(
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_Disabled"));
                    }
                    break;
                case ApplicationUpdateCheckStatus.NotConfigured:
                    if (showResult)
                    {
                        await ShowUpdateInfoDialogAsync(
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_NotConfigured"));
                    }
                    break;
                case ApplicationUpdateCheckStatus.Failed:
                    if (showResult)
                    {
                        await ShowUpdateInfoDialogAsync(
                            Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                            Localizer.TrFormat(
                                "MainWindow_Dialog_UpdateCheck_UnavailableFormat",
                                result.Message ?? Localizer.Tr("MainWindow_Dialog_UpdateCheck_UnknownError")));
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UPDATE-UI] Update check failed.");
            if (showResult)
            {
                await ShowUpdateInfoDialogAsync(
                    Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                    Localizer.TrFormat("MainWindow_Dialog_UpdateCheck_UnavailableFormat", ex.Message));
            }
        }
        finally
        {
            // Reset in finally so a thrown check does not block every later check.
            _isUpdateCheckInProgress = false;
            // The running notice goes back to the window's idle status once the check is over.
            if (showResult &&
                DataContext is MainWindowViewModel finishedViewModel)
            {
                finishedViewModel.StatusMessage = Localizer.Tr("MainWindow_Status_Ready");
            }
        }
    }
}
