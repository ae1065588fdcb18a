/*
 * Adds two features to the main window: a batch command that trims edge artifacts from the
 * selected images into new files and queues them for catalog indexing, and keyboard zones that
 * send arrow, Home/End and Page keys to the image grid, folder tree or metadata panel. The trim
 * command checks trial access and services, keeps only existing trimmable files, shows a settings
 * dialog, then processes files one at a time under a cancelable progress window while
 * folder-watcher events are suppressed. It ends by reporting a localized summary. Pointer presses,
 * focus changes, menu open/close and window activation all update the shared activeKeyboardZone
 * field. Window_PreviewKeyDown reads that field to choose which navigation handler runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using SytaRio.Services.VisualIntelligence;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs the whole trim command from the UI thread. It stops early with a message when services
    /// are missing or nothing is trimmable, and stops silently when the trial guard or the dialog
    /// says no. Each source file ends up in exactly one of four buckets: trimmed, over limit, clean
    /// or failed. Selected images that were dropped before the run are counted as unsupported.
    /// </summary>
    private async Task TrimEdgeArtifactsForSelectionAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // A denied "ai.analysis" feature ends the command here, and this method reports nothing
        // itself.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.analysis"))
        {
            return;
        }

        var serviceProvider = App.Services;
        // The null-conditional calls let a missing provider fall into the same "unavailable"
        // branch as any single missing service.
        var trimService = serviceProvider?.GetService<IEdgeArtifactTrimService>();
        var settingsStore = serviceProvider?.GetService<IEdgeArtifactTrimSettingsStore>();
        var catalogService = serviceProvider?.GetService<ICatalogService>();
        if (trimService is null || settingsStore is null || catalogService is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindow_TrimEdges_Unavailable"));
            return;
        }

        var selectedImages = viewModel.GetSelectedImages();
        // Duplicate paths that differ only in letter case are processed once.
        var sources = selectedImages
            .Where(image => File.Exists(image.FilePath) && EdgeArtifactOutputNaming.IsTrimmable(image.FilePath))
            .Select(image => image.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Counts every selected image that was removed: missing files, non-trimmable files and
        // duplicates. For example, 5 selected with 1 missing and 1 duplicate gives 3 sources and 2
        // unsupported.
        var unsupportedCount = selectedImages.Count - sources.Count;
        if (sources.Count == 0)
        {
            // An empty selection and a selection with nothing trimmable get different messages.
            ReportPendingOrError(Localizer.Tr(selectedImages.Count == 0
                ? "MainWindowCb_Err_NoImagesSelected"
                : "MainWindow_TrimEdges_NoTrimmable"));
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the UI thread, which the dialog below
        // needs.
        var loadedSettings = await settingsStore.LoadAsync().ConfigureAwait(true);
        var settings = loadedSettings;
        var dialog = new EdgeArtifactTrimDialog(
            settings,
            Localizer.TrFormat("MainWindow_TrimEdges_ScopeFormat", sources.Count));
        // A dismissed dialog returns false and ends the command before the settings are saved.
        if (!await dialog.ShowDialog<bool>(this))
        {
            return;
        }

        // The dialog's settings drive this run even if saving them fails below.
        settings = dialog.Settings;
        try
        {
            await settingsStore.SaveAsync(settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged and the trim still runs.
            Log.Warning(ex, "Could not persist edge artifact trim settings.");
        }

        // These counters and the list are written inside the progress lambda and read after it
        // returns, to build the summary.
        var trimmed = new List<EdgeArtifactTrimOutcome>();
        var cleanCount = 0;
        var overLimitCount = 0;
        var failedCount = 0;

        // The using block ends the watcher suppression when the progress run returns or throws.
        using (viewModel.BeginFolderWatcherSuppression())
        {
            await RunWithProgressWindowAsync(
                Localizer.Tr("MainWindow_TrimEdges_Title"),
                Localizer.Tr("MainWindow_TrimEdges_Preparing"),
                sources.Count,
                isCancelable: true,
                hint: Localizer.Tr("MainWindow_TrimEdges_Hint"),
                async (progress, ct) =>
                {
                    for (var index = 0; index < sources.Count; index++)
                    {
                        // Cancellation is checked before each file. The OperationCanceledException
                        // is rethrown at the catch below, so it is not counted as a failure.
                        ct.ThrowIfCancellationRequested();
                        var sourcePath = sources[index];
                        var fileName = Path.GetFileName(sourcePath);
                        // Progress reports the 0-based index before the work and index + 1 after
                        // it, so the value reads as the number of files finished.
                        progress.Report(new OperationProgressUpdate(
                            Localizer.TrFormat("MainWindow_TrimEdges_ProgressScanningFormat", fileName),
                            index));

                        try
                        {
                            // The output path is built from the source path and then passed
                            // through NextNonCollidingPath before anything is written.
                            var outputPath = EdgeArtifactOutputNaming.NextNonCollidingPath(
                                EdgeArtifactOutputNaming.BuildResultPath(sourcePath));
                            // The self-write scope covers TrimAsync and the follow-up indexing
                            // calls, and it is released when the try block ends.
                            using var selfWrite = catalogService.BeginSelfWrite(outputPath);
                            var outcome = await trimService.TrimAsync(sourcePath, settings, outputPath, ct).ConfigureAwait(false);
                            // Any outcome that is neither trimmed nor OverLimit is counted as
                            // clean.
                            if (outcome.Trimmed)
                            {
                                trimmed.Add(outcome);
                                // Each trimmed file is queued for a scan right away, and all
                                // trimmed files are queued again as one batch after the loop.
                                viewModel.PlaceNextToSourceWhenIndexed(outcome.OutputPath, outcome.SourcePath);
                                QueueTrimmedFileForIndexing(catalogService, outcome.OutputPath);
                                progress.Report(new OperationProgressUpdate(
                                    Localizer.TrFormat("MainWindow_TrimEdges_ProgressTrimmedFormat", fileName),
                                    index + 1));
                            }
                            else if (outcome.Analysis.Status == EdgeArtifactStatus.OverLimit)
                            {
                                overLimitCount++;
                                progress.Report(new OperationProgressUpdate(
                                    Localizer.TrFormat(
                                        "MainWindow_TrimEdges_ProgressOverLimitFormat",
                                        fileName,
                                        outcome.Analysis.BlockingBand?.ThicknessPixels ?? 0),
                                    index + 1));
                            }
                            else
                            {
                                cleanCount++;
                                progress.Report(new OperationProgressUpdate(
                                    Localizer.TrFormat("MainWindow_TrimEdges_ProgressCleanFormat", fileName),
                                    index + 1));
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception counts the file as failed and logs it, and the
                            // loop moves on to the next file.
                            failedCount++;
                            Log.Error(ex, "Edge artifact trim failed for {FilePath}", sourcePath);
                            progress.Report(new OperationProgressUpdate(
                                Localizer.TrFormat("MainWindow_TrimEdges_ProgressFailedFormat", fileName),
                                index + 1));
                        }
                    }
                },
                true);
        }

        // This second batch scan covers every trimmed output once the progress window has
        // finished.
        if (trimmed.Count > 0)
        {
            QueueTrimmedFilesForIndexing(catalogService, trimmed);
        }

        // A summary is reported even when nothing was trimmed.
        ReportPendingOrError(BuildTrimSummary(trimmed, cleanCount, overLimitCount, unsupportedCount, failedCount));
    }

    /// <summary>
    /// Scans a single output only when the catalog has a current folder and the output lies
    /// strictly inside it. The scan receives a relative path; for example, folder C:\Photos and
    /// output C:\Photos\a\x.jpg gives "a\x.jpg".
    /// </summary>
    private static void QueueTrimmedFileForIndexing(ICatalogService catalogService, string outputPath)
    {
        var state = catalogService.Current;
        if (state is null ||
            string.IsNullOrWhiteSpace(state.FolderPath) ||
            !IsPathInsideFolder(outputPath, state.FolderPath))
        {
            return;
        }

        catalogService.StartIncrementalScan(state.FolderPath, [Path.GetRelativePath(state.FolderPath, outputPath)]);
    }

    /// <summary>
    /// Batch form of the single-file queue. Outputs outside the current folder are dropped, and no
    /// scan starts when none remain.
    /// </summary>
    private static void QueueTrimmedFilesForIndexing(
        ICatalogService catalogService,
        IReadOnlyList<EdgeArtifactTrimOutcome> trimmed)
    {
        var state = catalogService.Current;
        if (state is null || string.IsNullOrWhiteSpace(state.FolderPath))
        {
            return;
        }

        var relativePaths = trimmed
            .Select(outcome => outcome.OutputPath)
            .Where(path => IsPathInsideFolder(path, state.FolderPath))
            .Select(path => Path.GetRelativePath(state.FolderPath, path))
            .ToArray();
        if (relativePaths.Length > 0)
        {
            catalogService.StartIncrementalScan(state.FolderPath, relativePaths);
        }
    }

    /// <summary>
    /// Both paths are made absolute. Trailing separators are trimmed from the folder and exactly
    /// one is appended, so C:\Photos2\x.jpg is not treated as inside C:\Photos. The folder path
    /// itself also returns false. The comparison ignores case.
    /// </summary>
    private static bool IsPathInsideFolder(string filePath, string folderPath)
    {
        var fileFullPath = Path.GetFullPath(filePath);
        var folderFullPath = Path.GetFullPath(folderPath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return fileFullPath.StartsWith(folderFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the single-file message with the output's file name only when exactly one file was
    /// trimmed. Otherwise, including zero, it uses the count form. Nonzero extra counts are
    /// appended with spaces in a fixed order: clean, over limit, unsupported, failed.
    /// </summary>
    private static string BuildTrimSummary(
        IReadOnlyList<EdgeArtifactTrimOutcome> trimmed,
        int cleanCount,
        int overLimitCount,
        int unsupportedCount,
        int failedCount)
    {
        var summary = trimmed.Count == 1
            ? Localizer.TrFormat("MainWindow_TrimEdges_CompletedSingleFormat", Path.GetFileName(trimmed[0].OutputPath))
            : Localizer.TrFormat("MainWindow_TrimEdges_CompletedFormat", trimmed.Count);
        if (cleanCount > 0)
        {
            summary += " " + Localizer.TrFormat("MainWindow_TrimEdges_CleanFormat", cleanCount);
        }

        if (overLimitCount > 0)
        {
            summary += " " + Localizer.TrFormat("MainWindow_TrimEdges_OverLimitFormat", overLimitCount);
        }

        if (unsupportedCount > 0)
        {
            summary += " " + Localizer.TrFormat("MainWindow_TrimEdges_UnsupportedFormat", unsupportedCount);
        }

        if (failedCount > 0)
        {
            summary += " " + Localizer.TrFormat("MainWindow_TrimEdges_FailedFormat", failedCount);
        }

        return summary;
    }

    /// <summary>
    /// Tracks the focused app-owned navigation zone so Arrow/Home/End keys target it
    /// regardless of where the pointer is. Menu and native text/list/combo/scrollbar
    /// controls keep their own keyboard behaviour (handled in Window_PreviewKeyDown).
    /// </summary>
    private void InitializeKeyboardZones()
    {
        // The tunnel route with handledEventsToo lets the zone update even when a child control
        // handles the press.
        AddHandler(PointerPressedEvent, Window_ZonePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(GotFocusEvent, Window_ZoneGotFocus, RoutingStrategies.Bubble, handledEventsToo: true);
        // Both controls must be focusable so EnsureKeyboardZoneFocus can move focus onto them.
        MainScrollViewer.Focusable = true;
        MetadataPanel.Focusable = true;

        MainMenuBar.Opened += MenuBar_Opened;
        MainMenuBar.Closed += MenuBar_Closed;
        CatalogMenuBar.Opened += MenuBar_Opened;
        CatalogMenuBar.Closed += MenuBar_Closed;
        // Deactivation remembers the zone, and Activated restores it.
        Deactivated += MainWindow_ZoneDeactivated;
        Activated += MainWindow_ZoneActivated;
    }

    private void MainWindow_ZoneDeactivated(object? sender, EventArgs e)
    {
        keyboardZoneBeforeDeactivate = activeKeyboardZone;
    }

    private void MainWindow_ZoneActivated(object? sender, EventArgs e)
    {
        // None means no zone was active before deactivation, so there is nothing to restore.
        if (keyboardZoneBeforeDeactivate == KeyboardZone.None)
        {
            return;
        }

        var zone = keyboardZoneBeforeDeactivate;
        // The zone is copied into a local before posting, and both the field and the focus are set
        // inside the dispatcher job at Input priority.
        Dispatcher.UIThread.Post(() =>
        {
            activeKeyboardZone = zone;
            EnsureKeyboardZoneFocus(zone);
        }, DispatcherPriority.Input);
    }

    private void Window_ZonePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var zone = ResolveKeyboardZone(e.Source as Visual);
        if (zone == KeyboardZone.None)
        {
            return;
        }

        // A menu press only records the menu zone, keeping the earlier zone for MenuBar_Closed,
        // and focus is not moved.
        if (zone == KeyboardZone.Menu)
        {
            EnterMenuZone();
            return;
        }

        activeKeyboardZone = zone;
        // Focus is moved in a later dispatcher job instead of inside the tunnel handler.
        // EnsureKeyboardZoneFocus skips it if the zone changed meanwhile or focus already lies in
        // the zone.
        Dispatcher.UIThread.Post(() => EnsureKeyboardZoneFocus(zone), DispatcherPriority.Input);
    }

    private void Window_ZoneGotFocus(object? sender, GotFocusEventArgs e)
    {
        // The source of a focus event is the newly focused element.
        var zone = ResolveKeyboardZone(e.Source as Visual);
        // Focus never enters the menu zone; only a pointer press or a menu opening does that.
        if (zone is KeyboardZone.None or KeyboardZone.Menu)
        {
            return;
        }

        activeKeyboardZone = zone;
    }

    private void MenuBar_Opened(object? sender, RoutedEventArgs e)
    {
        EnterMenuZone();
    }

    private void MenuBar_Closed(object? sender, RoutedEventArgs e)
    {
        // Menus can close because focus moved elsewhere; only restore the zone when the
        // user actually dismissed the menu while it was the active one.
        if (activeKeyboardZone != KeyboardZone.Menu)
        {
            return;
        }

        // With no remembered zone, closing a menu falls back to the image grid.
        activeKeyboardZone = keyboardZoneBeforeMenu == KeyboardZone.None
            ? KeyboardZone.ImageGrid
            : keyboardZoneBeforeMenu;
    }

    private void EnterMenuZone()
    {
        // The guard stops a second entry, such as a press followed by Opened, from overwriting the
        // saved zone with Menu itself.
        if (activeKeyboardZone != KeyboardZone.Menu)
        {
            keyboardZoneBeforeMenu = activeKeyboardZone;
        }

        activeKeyboardZone = KeyboardZone.Menu;
    }

    /// <summary>
    /// Walks up the visual parents from the source, and the nearest matching ancestor decides the
    /// zone. A null source or an element outside all four areas gives None.
    /// </summary>
    private KeyboardZone ResolveKeyboardZone(Visual? source)
    {
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, MetadataDockHost))
            {
                return KeyboardZone.Metadata;
            }

            if (ReferenceEquals(current, FolderTreeView))
            {
                return KeyboardZone.FolderTree;
            }

            if (ReferenceEquals(current, MainScrollViewer) ||
                ReferenceEquals(current, SubfolderStripHost))
            {
                return KeyboardZone.ImageGrid;
            }

            if (ReferenceEquals(current, MainMenuBar) || ReferenceEquals(current, CatalogMenuBar))
            {
                return KeyboardZone.Menu;
            }
        }

        return KeyboardZone.None;
    }

    /// <summary>
    /// Where keyboard focus actually sits in the live visual tree.
    /// </summary>
    private Visual? GetFocusedVisual()
    {
        return TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
    }

    private void EnsureKeyboardZoneFocus(KeyboardZone zone)
    {
        // Does nothing when the zone changed after the job was posted or focus already sits inside
        // the zone.
        if (activeKeyboardZone != zone || ResolveKeyboardZone(GetFocusedVisual()) == zone)
        {
            return;
        }

        switch (zone)
        {
            case KeyboardZone.ImageGrid:
                // Menu and None fall through the switch without a case, so focus stays where it
                // is.
                MainScrollViewer.Focus(NavigationMethod.Pointer);
                break;
            case KeyboardZone.FolderTree:
                FocusFolderTree();
                break;
            case KeyboardZone.Metadata:
                MetadataPanel.Focus(NavigationMethod.Pointer);
                break;
        }
    }

    private KeyboardZone GetEffectiveKeyboardZone()
    {
        // A hidden metadata dock must never capture navigation after its close path misses focus.
        if (activeKeyboardZone == KeyboardZone.Metadata && !MetadataPanel.IsEffectivelyVisible)
        {
            activeKeyboardZone = KeyboardZone.ImageGrid;
        }

        return activeKeyboardZone;
    }

    private static bool IsZoneNavigationKey(Key key)
    {
        return key is Key.Left or Key.Right or Key.Up or Key.Down or
            Key.Home or Key.End or Key.PageUp or Key.PageDown;
    }

    /// <summary>
    /// Checks every ancestor, so an element inside one of these controls, such as a part of a
    /// TextBox template, also counts as native.
    /// </summary>
    private static bool IsNativeKeyboardTargetFocused(Visual? source)
    {
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            if (current is TextBox or
                ComboBox or
                ListBox or
                Slider or
                TabItem or
                MenuItem or
                global::Avalonia.Controls.ContextMenu or
                FlyoutPresenter or
                ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks run in order: the archive-view gate, then already-handled or non-navigation keys,
    /// then native controls, then open menus. Each of these leaves the event unhandled. Only after
    /// them does the zone switch run.
    /// </summary>
    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // While an archive view exists, only keys coming from inside the folder tree continue.
        if (ArchiveView is not null
            && !IsVisualDescendantOf(e.Source as Control, FolderTreeView))
        {
            return;
        }

        if (e.Handled || !IsZoneNavigationKey(e.Key))
        {
            return;
        }

        if (IsNativeKeyboardTargetFocused(e.Source as Visual))
        {
            return;
        }

        if (MainMenuBar.IsOpen || CatalogMenuBar.IsOpen)
        {
            return;
        }

        // The default branch covers both ImageGrid and None, so the grid is the fallback target.
        switch (GetEffectiveKeyboardZone())
        {
            case KeyboardZone.FolderTree:
                e.Handled = HandleFolderTreeNavigationKey(e);
                break;
            case KeyboardZone.Metadata:
                e.Handled = HandleMetadataNavigationKey(e);
                break;
            case KeyboardZone.Menu:
                break;
            default:
                e.Handled = HandleImageGridNavigationKey(e);
                break;
        }
    }

    private bool HandleImageGridNavigationKey(KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return false;
        }

        var extendSelection = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (e.Key is Key.Home or Key.End)
        {
            // Home/End accept no modifier, Shift or Control. Control is passed through the same
            // second argument as Shift.
            if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift or KeyModifiers.Control))
            {
                return false;
            }

            var selectLast = e.Key == Key.End;
            if (!viewModel.SelectBoundaryImage(selectLast, extendSelection || e.KeyModifiers.HasFlag(KeyModifiers.Control)))
            {
                return false;
            }

            // The grid is scrolled only after the selection actually moved.
            ScrollGridToBoundary(selectLast);
            return true;
        }

        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
        {
            return false;
        }

        var itemsPerRow = GetGridItemsPerRow(viewModel);
        // With 6 items per row, Down gives +6. With 4 approximate page rows, PageDown gives +24.
        int offset = e.Key switch
        {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -itemsPerRow,
            Key.Down => itemsPerRow,
            Key.PageUp => -itemsPerRow * GetApproximatePageRows(viewModel),
            Key.PageDown => itemsPerRow * GetApproximatePageRows(viewModel),
            _ => 0
        };

        // Returning false leaves the key unhandled when there is no offset or the selection could
        // not move.
        if (offset == 0 || !viewModel.SelectAdjacentImage(offset, extendSelection))
        {
            return false;
        }

        ScrollSelectedImageIntoView();
        return true;
    }

    private bool HandleFolderTreeNavigationKey(KeyEventArgs e)
    {
        // A focused tree is left to handle arrows itself. Otherwise the arrow only moves focus
        // into the tree and counts as handled when that focus succeeded.
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
        {
            if (IsFolderTreeFocused())
            {
                return false;
            }

            return FocusFolderTree();
        }

        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
        {
            return false;
        }

        var visibleNodes = FlattenVisibleFolderNodes();
        if (visibleNodes.Count == 0)
        {
            return false;
        }

        // The index is -1 when nothing is selected or the selected node sits under a collapsed
        // parent.
        var currentIndex = FolderTreeView.SelectedItem is FolderNode selectedNode
            ? visibleNodes.IndexOf(selectedNode)
            : -1;
        var pageStep = GetFolderTreePageStep();

        // With 30 visible nodes, current index 5 and a step of 9, PageUp gives 0 and PageDown
        // gives 14. With no selection they go to the first and last node.
        var targetIndex = e.Key switch
        {
            Key.Home => 0,
            Key.End => visibleNodes.Count - 1,
            Key.PageUp => currentIndex < 0 ? 0 : Math.Max(0, currentIndex - pageStep),
            Key.PageDown => currentIndex < 0 ? visibleNodes.Count - 1 : Math.Min(visibleNodes.Count - 1, currentIndex + pageStep),
            _ => -1
        };

        if (targetIndex < 0)
        {
            return false;
        }

        // The key counts as handled even when the target is already selected.
        if (targetIndex != currentIndex)
        {
            SelectFolderTreeNode(visibleNodes[targetIndex]);
        }

        return true;
    }

    private bool HandleMetadataNavigationKey(KeyEventArgs e)
    {
        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
        {
            return false;
        }

        // The metadata zone scrolls the panel's visible ScrollViewer instead of moving any
        // selection.
        var scrollViewer = FindVisibleScrollViewer(MetadataPanel);
        if (scrollViewer is null)
        {
            return false;
        }

        switch (e.Key)
        {
            case Key.Up:
                scrollViewer.LineUp();
                break;
            case Key.Down:
                scrollViewer.LineDown();
                break;
            case Key.Left:
                scrollViewer.LineLeft();
                break;
            case Key.Right:
                scrollViewer.LineRight();
                break;
            case Key.PageUp:
                scrollViewer.PageUp();
                break;
            case Key.PageDown:
                scrollViewer.PageDown();
                break;
            case Key.Home:
                ScrollViewerToBoundary(scrollViewer, false);
                break;
            case Key.End:
                ScrollViewerToBoundary(scrollViewer, true);
                break;
            default:
                return false;
        }

        return true;
    }

    private bool FocusFolderTree()
    {
        // Falls back to focusing the TreeView itself when the selected item has no container or
        // refuses focus.
        var selectedContainer = FindFolderTreeContainer(FolderTreeView.SelectedItem as FolderNode);
        return selectedContainer?.Focus(NavigationMethod.Directional) == true
            || FolderTreeView.Focus(NavigationMethod.Directional);
    }

    private List<FolderNode> FlattenVisibleFolderNodes()
    {
        var result = new List<FolderNode>();
        // Depth-first pre-order walk that matches on-screen order. Placeholders are skipped
        // together with their children, and children of collapsed nodes are left out.
        void Walk(IEnumerable<FolderNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsPlaceholder)
                {
                    continue;
                }

                result.Add(node);
                if (node.IsExpanded)
                {
                    Walk(node.Children);
                }
            }
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return result;
        }

        Walk(viewModel.FolderTree);
        return result;
    }

    private void SelectFolderTreeNode(FolderNode node)
    {
        FolderTreeView.SelectedItem = node;
        // The container lookup runs in a job posted at Loaded priority. If no container exists by
        // then, nothing is scrolled or focused.
        Dispatcher.UIThread.Post(() =>
        {
            var container = FindFolderTreeContainer(node);
            if (container is null)
            {
                return;
            }

            container.BringIntoView();
            container.Focus(NavigationMethod.Directional);
        }, DispatcherPriority.Loaded);
    }

    private TreeViewItem? FindFolderTreeContainer(FolderNode? node)
    {
        // Searches only containers present in the visual tree, matching on DataContext by
        // reference, so a node with no container yields null.
        return node is null
            ? null
            : FolderTreeView.GetVisualDescendants()
                .OfType<TreeViewItem>()
                .FirstOrDefault(item => ReferenceEquals(item.DataContext, node));
    }

    private int GetFolderTreePageStep()
    {
        // Uses the smallest positive height among existing items. It defaults to 22 when there are
        // none and is clamped to the range 16 to 48.
        var rowHeight = FolderTreeView.GetVisualDescendants()
            .OfType<TreeViewItem>()
            .Select(item => item.Bounds.Height)
            .Where(height => height > 0)
            .DefaultIfEmpty(22)
            .Min();
        rowHeight = Math.Clamp(rowHeight, 16, 48);

        var scrollViewer = FindVisibleScrollViewer(FolderTreeView);
        var viewportHeight = scrollViewer?.Viewport.Height ?? FolderTreeView.Bounds.Height;
        if (viewportHeight <= 0)
        {
            return 10;
        }

        // Leaves one row of overlap and returns at least 1. For example, a viewport of 300 with
        // rows of 22 gives floor(13.6) - 1 = 12.
        return Math.Max(1, (int)Math.Floor(viewportHeight / rowHeight) - 1);
    }
}
