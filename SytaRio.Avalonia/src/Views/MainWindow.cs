/*
 * Handles several main-window interactions: keyboard commits of the breadcrumb path editor,
 * clearing one review badge from the selected images, following a drag transfer to its final
 * state, and filling the validation-profile submenu when it opens. The nested watermark types
 * connect a run's shared state back to the window's in-flight path tracking and to the watermark
 * service. The drag observer polls the transfer coordinator, falls back to native move
 * reconciliation when no coordinator outcome applies, and records on the preparation whether the
 * view needs a refresh. Failures in these handlers become status messages or log warnings and are
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views
{
public partial class MainWindow : Window
{
    private sealed partial class WatermarkRunState
    {
        /// <summary>
        /// Succeeds only when the window's in-flight collection reports the path as newly added, so
        /// a second request for the same path gets false.
        /// </summary>
        internal bool TryMarkInFlight(string path)
        {
            return window._watermarkInFlight.Add(path);
        }
    }

    private sealed class WatermarkApplyRun
    {
        public WatermarkBatchResult? result;
        /// <summary>
        /// Must be assigned before RunAsync runs, because the run reads the service, sources and
        /// choice from it.
        /// </summary>
        public MainWindow.WatermarkRunState state = null!;

        internal async Task RunAsync(IProgress<OperationProgressUpdate> progress, CancellationToken ct)
        {
            // Each watermark progress report is translated to the generic operation update before
            // it is forwarded to the caller's progress sink.
            Progress<WatermarkProgress> detailProgress = new Progress<WatermarkProgress>(p => progress.Report(MainWindow.MapWatermarkProgress(p)));
            // ConfigureAwait(true) resumes on the captured context, so the result is stored back
            // on the caller's thread.
            this.result = await this.state.service.ApplyAsync(
                this.state.sources,
                this.state.choice.Settings,
                this.state.choice.Output,
                detailProgress,
                ct).ConfigureAwait(true);
        }
    }

    private async void OnBreadcrumbEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Escape throws away the edit and moves focus back to the window, which takes it out of
        // the editor.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            viewModel.CancelBreadcrumbEdit();
            Focus();
            return;
        }

        if (e.Key != Key.Return)
        {
            return;
        }

        e.Handled = true;
        // The flag stays set for the whole asynchronous commit, and the finally block clears it
        // even if the commit throws.
        isCommittingBreadcrumbPath = true;
        try
        {
            // When the commit reports failure, the editor is focused again with all its text
            // selected so the user can fix the path.
            if (!await viewModel.CommitBreadcrumbEditAsync() && sender is TextBox breadcrumbEditor)
            {
                breadcrumbEditor.Focus();
                breadcrumbEditor.SelectAll();
            }
        }
        finally
        {
            isCommittingBreadcrumbPath = false;
        }
    }

    private async void OnClearReviewBadgeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // An unknown or missing Tag normalizes to null, and the handler then returns without a
        // status message.
        string? badgeCode = ReviewBadgeMetadata.Normalize((sender as MenuItem)?.Tag as string);
        if (badgeCode is null)
        {
            return;
        }

        ICatalogService? catalog = App.Services?.GetService<ICatalogService>();
        if (catalog is null)
        {
            return;
        }

        // Only selected images that actually carry the badge are updated; for example, 2 of 5
        // selected images gives a count of 2 in the status text.
        List<ImageFileItem> images = viewModel.GetSelectedImages()
            .Where(image => HasReviewBadge(image, badgeCode))
            .ToList();
        if (images.Count == 0)
        {
            viewModel.StatusMessage = Localizer.TrFormat(
                "MainWindowCb_Status_NoBadgeFormat",
                badgeCode);
            return;
        }

        try
        {
            foreach (ImageFileItem image in images)
            {
                // Catalog writes run one image at a time, with an empty first list and the badge
                // code in the second.
                await catalog.UpdateReviewBadgesAsync(
                    image.FilePath,
                    Array.Empty<string>(),
                    [badgeCode]);
            }

            // In-memory items change only after every catalog call has returned; an exception
            // skips this step and reports the error.
            viewModel.ClearReviewBadgeOnItems(images, badgeCode);
            viewModel.StatusMessage = Localizer.TrFormat(
                "MainWindowCb_Status_BadgeClearedFormat",
                badgeCode,
                images.Count);
        }
        catch (Exception ex)
        {
            ReportPendingOrError(
                Localizer.TrFormat(
                    "MainWindowCb_Err_ClearBadgeFailedFormat",
                    ex.Message));
        }
    }

    private async Task ObserveDragTransferCompletionAsync(DragSourcePreparation preparation, DragDropEffects nativeEffect)
    {
        // Makes repeated calls harmless, because the finally block marks the preparation as
        // observed however this method exits.
        if (preparation.CompletionObserved)
        {
            return;
        }

        isAwaitingDragTransferCompletion = true;
        try
        {
            try
            {
                // For a drop handled inside this window, the external grant is revoked and the
                // method waits for the local completion source instead of polling.
                if (localDragDropHandled)
                {
                    EngineTransferGrant? localGrant = preparation.Grant;
                    if (localGrant is not null)
                    {
                        IEngineTransferCoordinator? localCoordinator = GetDragTransferCoordinator();
                        if (localCoordinator is not null)
                        {
                            await localCoordinator.RevokeAsync(localGrant.GrantId);
                        }
                    }

                    TaskCompletionSource<EngineTransferCompletion>? completion = localDragTransferCompletion;
                    if (completion is not null)
                    {
                        await completion.Task;
                    }

                    return;
                }

                EngineTransferGrant? grant = preparation.Grant;
                IEngineTransferCoordinator? coordinator = grant is null ? null : GetDragTransferCoordinator();
                if (grant is null || coordinator is null)
                {
                    // Without a grant or coordinator there is nothing to poll, so the native drop
                    // effect alone decides the outcome.
                    await preparation.ReconcileNativeMoveAsync(nativeEffect);
                    return;
                }

                // A native effect of None means no target took the drop, so the grant is revoked
                // immediately and counted as revoked.
                if (nativeEffect == DragDropEffects.None)
                {
                    await coordinator.RevokeAsync(grant.GrantId);
                }

                // The 5-second deadline only matters while the transfer is still Active and has
                // not been revoked.
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                bool revoked = nativeEffect == DragDropEffects.None;
                while (true)
                {
                    EngineTransferStatus status = await coordinator.GetStatusAsync(grant.GrantId);
                    // The window is disabled once while a target is pending, and its prior
                    // IsEnabled value is kept on the preparation.
                    if (status.State == EngineTransferState.WaitingForTarget && !preparation.InputWasDisabled)
                    {
                        preparation.InputWasDisabled = true;
                        preparation.PreviousIsEnabled = IsEnabled;
                        IsEnabled = false;
                    }

                    bool isTerminal = status.State is EngineTransferState.Completed
                        or EngineTransferState.Cancelled
                        or EngineTransferState.Failed
                        or EngineTransferState.Unknown;

                    if (isTerminal)
                    {
                        // A cancellation caused by our own revoke, or an Unknown state, with no
                        // move reported falls back to native reconciliation.
                        if (((revoked && status.State == EngineTransferState.Cancelled)
                            || status.State == EngineTransferState.Unknown)
                            && !status.Move && !status.WasCancelled)
                        {
                            await preparation.ReconcileNativeMoveAsync(nativeEffect);
                            return;
                        }

                        if (status.Move && status.MovedSourcePaths.Count > 0)
                        {
                            MainWindowViewModel? viewModel = preparation.ViewModel;
                            // Path matching is case-insensitive on Windows and ordinal elsewhere.
                            viewModel?.RemoveImagesByPath(
                                status.MovedSourcePaths.ToHashSet(
                                    OperatingSystem.IsWindows()
                                        ? StringComparer.OrdinalIgnoreCase
                                        : StringComparer.Ordinal));
                        }

                        // A refresh is requested after a cancellation or failure, after a partial
                        // move (for example 3 sources but 2 moved paths), or when the native side
                        // reported an effect that did not complete.
                        preparation.ShouldRefresh = status.WasCancelled
                            || status.State == EngineTransferState.Failed
                            || (status.Move && status.MovedSourcePaths.Count != preparation.SourcePathCount)
                            || (nativeEffect != DragDropEffects.None
                            && status.State != EngineTransferState.Completed);
                        return;
                    }

                    if (status.State == EngineTransferState.Active
                        && !revoked
                        && DateTime.UtcNow >= deadline)
                    {
                        await coordinator.RevokeAsync(grant.GrantId);
                        revoked = true;
                    }

                    // Polls the status every 100 ms until a terminal state ends the loop.
                    await Task.Delay(100);
                }
            }
            catch (Exception ex)
            {
                // Any failure while observing leaves the final state unknown, so a refresh is
                // requested.
                preparation.ShouldRefresh = true;
                Log.Warning(ex, "Could not observe the final drag transfer state.");
            }
        }
        finally
        {
            preparation.CompletionObserved = true;
        }
    }

    private async void OnValidationProfileMenuOpened(object sender, RoutedEventArgs e)
    {
        // Opened events that bubble up from nested submenus are ignored, so the list is rebuilt
        // only for this menu.
        if (!ReferenceEquals(e.Source, sender))
        {
            return;
        }

        IReleaseLibraryService? library = App.Services?.GetService<IReleaseLibraryService>();
        if (library is null)
        {
            return;
        }

        try
        {
            Task<IReadOnlyList<ReleaseValidationProfileRecord>> profilesTask = library.GetValidationProfilesAsync();
            Task<ReleaseValidationProfileRecord> activeProfileTask = library.GetActiveValidationProfileAsync();
            // Both queries run at the same time, so reading Result afterwards does not block.
            await Task.WhenAll(profilesTask, activeProfileTask);

            // A null active profile leaves activeCode null, so no item is checked.
            string? activeCode = activeProfileTask.Result?.ProfileCode;
            ValidationProfileMenuItem.Items.Clear();
            foreach (ReleaseValidationProfileRecord profile in profilesTask.Result)
            {
                string code = profile.ProfileCode;
                MenuItem profileItem = new MenuItem
                {
                    Header = profile.DisplayName,
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = string.Equals(code, activeCode, StringComparison.OrdinalIgnoreCase)
                };
                // The lambda captures this iteration's profile and code, so each item selects its
                // own profile.
                profileItem.Click += (_, _) => OnValidationProfileSelected(library, profile, code);
                ValidationProfileMenuItem.Items.Add(profileItem);
            }

            // A disabled placeholder keeps the submenu from opening empty.
            if (ValidationProfileMenuItem.Items.Count == 0)
            {
                ValidationProfileMenuItem.Items.Add(new MenuItem
                {
                    Header = "(no profiles)",
                    IsEnabled = false
                });
            }
        }
        catch (Exception ex)
        {
            // If loading fails before Clear runs, the previously built items stay in the menu.
            Log.Warning(ex, "Failed to load validation profiles.");
        }
    }
}
}
