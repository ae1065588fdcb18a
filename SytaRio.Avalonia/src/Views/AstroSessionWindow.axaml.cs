/*
 * Lets the user mark the selected session's frames as kept, rejected or left automatic, writes
 * those verdicts to the catalogue database, and runs integration on them. IntegrateButton_Click
 * saves the verdicts first, asks for options, and passes the work to RunAsync. RunAsync owns the
 * shared busy state, the _running cancellation source and a progress dialog, turns progress
 * reports into per-phase time estimates, and reloads the window afterwards. Verdicts are also
 * saved before any RunAsync work starts and whenever another session is selected, so integration
 * reads from the database what the grid shows.
 */
using Avalonia;

using Avalonia.Controls;

using Avalonia.Input;

using Avalonia.Interactivity;

using Avalonia.Threading;

using SytaRio.App.Avalonia.Localization;

using SytaRio.App.Avalonia.ViewModels;

using SytaRio.Core.Models;

using SytaRio.Data.Connection;

using SytaRio.Data.Repositories;

using SytaRio.Services.Astro;

using Microsoft.Extensions.DependencyInjection;

using System;


using System.Collections.Generic;

using System.ComponentModel;

using System.Diagnostics;

using System.Globalization;

using System.Linq;

using System.Runtime.CompilerServices;

using System.Threading;

using System.Threading.Tasks;



namespace SytaRio.App.Avalonia.Views;



/// <summary>

/// The current session: the verdict, the frames, and the part of the product

/// that is made from them.

/// </summary>

public partial class AstroSessionWindow : Window, INotifyPropertyChanged

{

    /// <summary>
    /// Runs as an async void event handler, so every failure inside is caught further down and only
    /// reaches the user as status text.
    /// </summary>
    private async void IntegrateButton_Click(object? sender, RoutedEventArgs e)

    {

        var session = _selectedSession;

        if (session is null) return;



        // What the switch boxes on the sheet say is what gets used.

        await SaveChoicesAsync(session).ConfigureAwait(true);



        // The dialog is seeded with a scratch-space estimate and with the options of this
        // session's latest record, if there is one.
        var dialog = new AstroIntegrationDialog(

            _catalogFolder,

            scratchBytes: EstimateScratchBytes(session),

            previous: await LastOptionsAsync(session.SessionKey).ConfigureAwait(true));

        await dialog.ShowDialog(this).ConfigureAwait(true);

        var options = dialog.Result;

        // When the dialog closes without a Result, nothing runs.
        if (options is null) return;



        // The timer starts after the dialog has closed, so the time shown in the result window is
        // the run itself and not the time spent choosing options.
        var timer = Stopwatch.StartNew();

        // Set inside the work delegate. It stays null if RunAsync was already busy, or if the work
        // was cancelled or threw before returning.
        AstroIntegrationRecord? record = null;

        await RunAsync(Localizer.Tr("Astro_Progress_Combining"),

            async (progress, ct) =>

            {

                // Each integration report is passed on to RunAsync's callback, which posts its own
                // UI updates to the UI thread.
                record = await _integration.IntegrateAsync(

                    _catalogFolder, session.SessionKey, options,

                    new Progress<AstroIntegrationProgress>(p =>

                        progress(p.Completed, p.Total, StageText(p), p.Remaining)),

                    ct).ConfigureAwait(true);



                // The string returned here becomes the summary in RunAsync's "done" line. A failed
                // record returns null, and the summary is then empty.
                return record is { Failure: AstroIntegrationFailure.None }

                    ? string.Format(CultureInfo.CurrentCulture,

                        Localizer.Tr("Astro_Done_Combine_Format"),

                        record.IncludedFrameCount)

                    : null;

            }).ConfigureAwait(true);



        if (record is null) return;



        // A failure shows its localised name, and the reason the record gives is shown under it.
        if (record.Failure != AstroIntegrationFailure.None)

        {

            StatusText = FailureText(record.Failure);

            ExplanationText = record.FailureReason;

            return;

        }



        // Uses the "total" stage time, or 0 when the key is missing. For example, 125000 ms is
        // shown as 2:05.
        StatusText = string.Format(CultureInfo.CurrentCulture,

            Localizer.Tr("Astro_Result_Summary_Format"),

            record.IncludedFrameCount,

            TimeSpan.FromMilliseconds(record.StageMilliseconds.GetValueOrDefault("total")).ToString(@"m\:ss"));



        // The rejected share is a percentage of all samples. For example, 300 rejected and 9700
        // contributing give 3.0. With no samples it is 0, so there is no division by zero.
        var samples = record.RejectedSampleCount + record.ContributingSampleCount;

        // The rejection line and the comma-separated outputs are joined by two spaces.
        ExplanationText = string.Join("  ",

            string.Format(CultureInfo.CurrentCulture,

                Localizer.Tr("Astro_Result_Rejected_Format"),

                record.RejectedSampleCount,

                samples > 0 ? record.RejectedSampleCount * 100.0 / samples : 0),

            string.Join(", ", record.Outputs));

        // Stopped before the result window opens, so the time it stays open is not counted.
        timer.Stop();

        await new AstroResultWindow(_catalogFolder, record, timer.Elapsed).ShowDialog(this).ConfigureAwait(true);

    }



    /// <summary>
    /// Reads records through the repository and takes the first one. Any exception is logged and
    /// null is returned, so the dialog opens with no previous options instead of failing.
    /// </summary>
    private async Task<AstroIntegrationOptions?> LastOptionsAsync(string sessionKey)

    {

        // The options of the most recent record for this session, to carry

        // into a new dialog.

        try

        {

            var database = CatalogStoragePathResolver.ResolveDatabasePath(_catalogFolder, createIfMissing: true);

            var records = await _integrationRepository.GetBySessionAsync(database, sessionKey).ConfigureAwait(true);

            return records.Count > 0 ? records[0].Options : null;

        }

        catch (Exception ex)

        {
            Serilog.Log.Warning(ex, "[ASTRO] The previous integration options could not be read.");

            return null;

        }

    }



    /// <summary>
    /// For a combining or tightening stage with more than one channel, the channel number and count
    /// are added. Any stage not listed reads as preparing.
    /// </summary>
    private static string StageText(AstroIntegrationProgress p)

    {

        return p.Stage switch

        {

            AstroIntegrationStage.Decoding => Localizer.Tr("Astro_Stage_Decoding"),

            AstroIntegrationStage.Combining => p.ChannelCount > 1

                ? string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Stage_CombiningChannelFormat"), p.Channel, p.ChannelCount)

                : Localizer.Tr("Astro_Stage_Combining"),

            AstroIntegrationStage.Tightening => p.ChannelCount > 1

                ? string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Stage_TighteningChannelFormat"), p.Channel, p.ChannelCount)

                : Localizer.Tr("Astro_Stage_Tightening"),

            AstroIntegrationStage.Writing => Localizer.Tr("Astro_Stage_Writing"),

            _ => Localizer.Tr("Astro_Stage_Preparing"),

        };

    }



    /// <summary>
    /// None, and any value not listed, gives an empty string.
    /// </summary>
    private static string FailureText(AstroIntegrationFailure failure)

    {

        return failure switch

        {

            AstroIntegrationFailure.NoFrames => Localizer.Tr("Astro_Failure_NoFrames"),

            AstroIntegrationFailure.NotAnalysed => Localizer.Tr("Astro_Failure_NotAnalysed"),

            AstroIntegrationFailure.NotRegistered => Localizer.Tr("Astro_Failure_NotRegistered"),

            AstroIntegrationFailure.InsufficientScratchSpace => Localizer.Tr("Astro_Failure_InsufficientScratchSpace"),

            AstroIntegrationFailure.FramesUnreadable => Localizer.Tr("Astro_Failure_FramesUnreadable"),

            AstroIntegrationFailure.TooFewFrames => Localizer.Tr("Astro_Failure_TooFewFrames"),

            _ => string.Empty,

        };

    }



    /// <summary>
    /// The first frame with positive dimensions stands for all of them, and the estimate is 0 when
    /// no frame has any. The cast to long comes first so the product cannot overflow int. For
    /// example, 6000 × 4000 × 12 × 50 included frames = 14,400,000,000 bytes.
    /// </summary>
    private static long EstimateScratchBytes(AstroSessionViewModel session)

    {

        var first = session.Frames.FirstOrDefault(f => f is { Width: > 0, Height: > 0 });

        if (first is null) return 0;

        return (long)first.Width * first.Height * 3 * 4 * session.IncludedCount;

    }





    /// <summary>
    /// Both buttons go through ApplyChoice, so they act on every selected row.
    /// </summary>
    private void KeepSelectedButton_Click(object? sender, RoutedEventArgs e) => ApplyChoice(AstroFrameChoice.Keep);

    private void RejectSelectedButton_Click(object? sender, RoutedEventArgs e) => ApplyChoice(AstroFrameChoice.Reject);

    /// <summary>
    /// Clears through the session view model, then re-raises the summary so CanIntegrate and its
    /// reason follow. With no session, only the summary is raised.
    /// </summary>
    private void ClearChoicesButton_Click(object? sender, RoutedEventArgs e)

    {

        _selectedSession?.ClearChoices();

        RaiseSummary();

    }



    /// <summary>
    /// Does nothing when there is no session or no selected row. The choice is applied to all
    /// selected rows in one call, then the summary is refreshed.
    /// </summary>
    private void ApplyChoice(AstroFrameChoice choice)

    {

        var session = _selectedSession;

        if (session is null)

            return;



        // SelectedItems may be null, and OfType drops anything that is not a frame row.
        var selected = (FramesGrid.SelectedItems)?.OfType<AstroFrameRowViewModel>().ToList()

                       ?? new List<AstroFrameRowViewModel>();

        if (selected.Count == 0)

            return;



        session.SetChoice(selected, choice);

        RaiseSummary();

    }





    /// <summary>
    /// Writes only rows that differ from the catalogue. Each row is marked saved straight after its
    /// own write, so if a later write throws, earlier rows stay saved and the rest still differ and
    /// are written next time. Errors go to StatusText and are not rethrown, so the caller carries
    /// on.
    /// </summary>
    private async Task SaveChoicesAsync(AstroSessionViewModel session)

    {

        try

        {

            var database = CatalogStoragePathResolver.ResolveDatabasePath(_catalogFolder, createIfMissing: true);

            foreach (var row in session.Frames.Where(f => f.DiffersFromCatalogue))

            {

                await _sessionRepository.SetInclusionAsync(database, session.SessionId, row.RelativePath, row.Inclusion).ConfigureAwait(true);

                row.MarkSaved();

            }

        }

        catch (Exception ex)

        {

            StatusText = ex.Message;

        }

    }



    /// <summary>
    /// The work receives a progress callback taking done, total, stage and remaining, plus a
    /// cancellation token, and returns a summary or null. A second call while one is busy returns
    /// at once.
    /// </summary>
    private async Task RunAsync(string title, Func<Action<int, int, string, TimeSpan?>, CancellationToken, Task<string?>> work)

    {

        if (IsBusy) return;

        // The choices on the screen are saved first, because the work could

        // be about to use them.

        var session = _selectedSession;

        if (session is not null && session.Frames.Any(f => f.DiffersFromCatalogue))

            await SaveChoicesAsync(session).ConfigureAwait(true);



        // Shared with the progress dialog so that it can cancel the work. It is disposed and
        // cleared in finally.
        _running = new CancellationTokenSource();

        IsBusy = true;

        IsIndeterminate = true;

        Progress = 0;

        StatusText = title;

        ExplanationText = string.Empty;

        var started = Stopwatch.StartNew();



        // The dialog is shown without being awaited, so the work starts while it is open. It is
        // closed in finally.
        var dialog = new OperationProgressWindow(title, _running);

        dialog.SetCancelable(true);

        dialog.UpdateProgress(title, 0, 0);

        _ = dialog.ShowDialog(this);



        try

        {

            // Elapsed and left are worked out here, where both start times are

            // known, rather than by each phase's own maths copied three times.

            var phaseStarted = Stopwatch.StartNew();

            // Starts at -1 so that the first report with a real total begins a new phase.
            var phaseTotal = -1;

            var phaseDone = 0;

            var summary = await Task.Run(() => work(

                (done, total, stage, remaining) =>

                {

                    // A change of total marks a new phase. For example, decoding 50 frames and
                    // then combining 3 channels resets the clock when total goes from 50 to 3.
                    if (total != phaseTotal)

                    {

                        // A new pass starts its own clock rather than

                        // inheriting the time the previous pass took.

                        phaseTotal = total;

                        phaseStarted = Stopwatch.StartNew();

                        phaseDone = done;

                    }



                    // Done is clamped to 0..total. For example, 30 of 120 gives 0.25. A total of
                    // zero or below gives 0.
                    var fraction = total > 0 ? Math.Max(0d, Math.Min(done, total)) / total : 0d;

                    var elapsed = phaseStarted.Elapsed;

                    var left = RemainingText(elapsed, fraction);



                    // With a negative total, Math.Min gives a negative value, which is then
                    // clamped to 0.
                    var completed = (int)Math.Round(Math.Max(0d, Math.Min(done, total)), MidpointRounding.AwayFromZero);

                    // When there is no estimate but at least 5 s have passed, a hint about
                    // cancelling is shown instead.
                    var safe = left.Length == 0 && elapsed >= TimeSpan.FromSeconds(5)

                        ? Localizer.Tr("Astro_Progress_CancelAtFrame")

                        : left;



                    // The callback runs off the UI thread, so every change to the window and the
                    // dialog is posted to the dispatcher.
                    Dispatcher.UIThread.Post(() =>

                    {

                        dialog.UpdateProgress(stage, completed, total);

                        // The dialog shows the estimate, or the hint when there is no estimate.
                        // When both are empty, the dialog keeps its previous text.
                        if (left.Length > 0)

                            dialog.UpdateRemaining(left);

                        else if (left != safe)

                            dialog.UpdateRemaining(safe);



                        Progress = fraction;

                        // A negative total means the work cannot count its steps, so the bar
                        // becomes indeterminate and the status shows only the stage.
                        IsIndeterminate = total < 0;

                        StatusText = total < 0

                            ? stage

                            : string.Format(CultureInfo.CurrentCulture,

                                Localizer.Tr("Astro_Progress_FrameLineFormat"), stage, done, total);

                        ExplanationText = safe;

                    });

                },

                _running.Token), _running.Token).ConfigureAwait(true);



            // The duration counts from after the choices were saved. A null summary reads as
            // empty.
            StatusText = string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Progress_DoneFormat"), summary ?? string.Empty, FormatDuration(started.Elapsed));

            ExplanationText = string.Empty;

        }

        catch (OperationCanceledException)

        {

            StatusText = Localizer.Tr("Astro_Progress_Cancelled");

        }

        catch (Exception ex)

        {

            StatusText = ex.Message;

        }

        finally

        {

            // Runs on success, cancellation and failure alike, so the window never stays busy and
            // the token source never outlives the run.
            dialog.MarkCompleted();

            dialog.Close();

            IsBusy = false;

            IsIndeterminate = false;

            Progress = 0;

            _running?.Dispose();

            _running = null;

        }



        // Restored only when the reload emptied StatusText. If the reload leaves its own message,
        // that message stays.
        var finished = StatusText;

        await ReloadAsync().ConfigureAwait(true);

        // The words the pass finished with are the one account of it, so

        // they outlast the reload.

        if (!string.IsNullOrEmpty(finished) && StatusText.Length == 0)

            StatusText = finished;

    }



    /// <summary>
    /// Extrapolates linearly from the current phase. For example, 20 s elapsed at 0.25 gives 20 ×
    /// 0.75 / 0.25 = 60 s left. At 1 or above it returns empty.
    /// </summary>
    private static string RemainingText(TimeSpan elapsed, double fraction)

    {

        // Not yet. Before 10% there are too few readings for a number

        // to mean anything, and only three seconds in has it settled.

        if (fraction < 0.1 || fraction >= 1 || elapsed < TimeSpan.FromSeconds(3))

            return string.Empty;



        return RemainingText(TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction));

    }



    /// <summary>
    /// Under 5 s left, nothing is shown, so the last seconds carry no countdown.
    /// </summary>
    private static string RemainingText(TimeSpan remaining)

    {

        if (remaining < TimeSpan.FromSeconds(5))

            return string.Empty;



        return string.Format(CultureInfo.CurrentCulture, Localizer.Tr("Astro_Progress_RemainingFormat"), FormatDuration(remaining));

    }



    private static string FormatDuration(TimeSpan span) => Core.Text.DurationText.Format(span);



    /// <summary>
    /// The summary is refreshed for the newly selected session before the old one is saved, and
    /// RemovedItems tells which session was left.
    /// </summary>
    private async void SessionsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)

    {

        var leaving = e.RemovedItems?.OfType<AstroSessionViewModel>().FirstOrDefault();

        RaiseSummary();



        // The verdicts shown here are saved when the session is left.

        if (leaving is not null && leaving.Frames.Any(f => f.DiffersFromCatalogue))

            await SaveChoicesAsync(leaving).ConfigureAwait(true);

    }



    /// <summary>
    /// Drives HasSelection, which the keep and reject buttons can bind to.
    /// </summary>
    private void FramesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)

    {

        HasSelection = FramesGrid.SelectedItems?.Count > 0;

    }



    /// <summary>
    /// The menu does not open with no rows selected. Each verdict item is enabled only if it would
    /// change at least one selected row, and Open only when exactly one row is selected.
    /// </summary>
    private void FramesContextMenu_Opening(object? sender, CancelEventArgs e)

    {

        var selected = FramesGrid.SelectedItems?.OfType<AstroFrameRowViewModel>().ToList()

                       ?? new List<AstroFrameRowViewModel>();

        if (selected.Count == 0)

        {

            e.Cancel = true;

            return;

        }



        FramesCtxKeep.IsEnabled = selected.Any(r => r.Choice != AstroFrameChoice.Keep);

        FramesCtxReject.IsEnabled = selected.Any(r => r.Choice != AstroFrameChoice.Reject);

        FramesCtxClear.IsEnabled = selected.Any(r => r.Choice != AstroFrameChoice.Auto);

        FramesCtxOpen.IsEnabled = selected.Count == 1;

    }



    /// <summary>
    /// Auto is the verdict that clears a manual choice.
    /// </summary>
    private void ClearChoiceForSelection_Click(object? sender, RoutedEventArgs e)

        => ApplyChoice(AstroFrameChoice.Auto);



    private async void FramesGrid_DoubleTapped(object? sender, TappedEventArgs e)

        => await OpenSelectedFrameAsync().ConfigureAwait(true);



    private async void OpenFrameMenuItem_Click(object? sender, RoutedEventArgs e)

        => await OpenSelectedFrameAsync().ConfigureAwait(true);



    /// <summary>
    /// Builds a list of all the session's frames so the preview can step through them, and starts
    /// it at the row under the cursor. Paths are compared without regard to case. The preview
    /// window comes from the service provider, and nothing opens if it is not registered.
    /// </summary>
    private async Task OpenSelectedFrameAsync()

    {

        var session = _selectedSession;

        if (session is null)

            return;



        if (FramesGrid.SelectedItem is not AstroFrameRowViewModel row)

            return;



        try

        {

            var images = session.Frames

                .Select(f => new Models.ImageFileItem(System.IO.Path.Combine(_catalogFolder, f.RelativePath)))

                .ToList();

            var selected = images.FirstOrDefault(i => string.Equals(

                i.FilePath, System.IO.Path.Combine(_catalogFolder, row.RelativePath), StringComparison.OrdinalIgnoreCase));

            if (selected is null)

                return;



            var window = App.Services?.GetService<ImagePreviewWindow>();

            if (window is null)

                return;



            await window.ShowImagesAsync(images, selected).ConfigureAwait(true);

            await window.ShowDialog(this).ConfigureAwait(true);

        }

        catch (Exception ex)

        {

            StatusText = ex.Message;

        }

    }





    /// <summary>
    /// Tells bindings that CanIntegrate and IntegrationBlockedReason may have changed after
    /// verdicts are edited.
    /// </summary>
    private void RaiseSummary()

    {

        Raise(nameof(CanIntegrate));

        Raise(nameof(IntegrationBlockedReason));

    }



    /// <summary>
    /// Only the left button starts a window drag.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)

    {

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)

            BeginMoveDrag(e);

    }



    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();



    /// <summary>
    /// CallerMemberName fills in the name of the calling property when no name is passed.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)

        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));



    /// <summary>
    /// Makes a button with a fixed minimum width and padding. IsDefault and IsCancel let Enter and
    /// Escape trigger it, and the click handler calls the action, ignoring the sender and the
    /// arguments.
    /// </summary>
    internal static Button MakeButton(string text, Action click, bool isDefault = false, bool isCancel = false)

    {

        var button = new Button

        {

            Content = text,

            MinWidth = 110,

            Padding = new Thickness(14, 6),

            IsDefault = isDefault,

            IsCancel = isCancel,

        };

        button.Click += (_, _) => click();

        return button;

    }

}
