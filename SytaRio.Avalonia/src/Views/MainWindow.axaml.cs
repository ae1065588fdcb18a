/*
 * Code-behind for the main window. The constructor seeds the window's collections, builds item
 * templates in code and registers routed pointer, key and drag handlers on the folder tree, the
 * main scroll viewer and the window itself. On the first Opened it restores the layout, connects
 * the metadata panel to services from the app container and initializes the view model, then shows
 * the welcome note and starts the update check. After each await, shutdownRunning is checked again
 * so that no dialog opens while the window is closing. Archive browser events lead back into tree
 * navigation, and the astro helpers probe folders shallowly to set menu visibility and to find a
 * session root before opening a modal session window.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using SytaRio.Core.Interfaces;
using SytaRio.Data.Repositories;
using SytaRio.Services.Archives;
using SytaRio.Services.Astro;
using SytaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;


namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    internal MainWindow(MainWindowViewModel viewModel)
    {
        transferOriginId = Guid.NewGuid().ToString("N");
        marqueeBaseSelection = new HashSet<ImageFileItem>();
        imageRepeaters = new List<ItemsRepeater>();
        imageRepeaterViewports = new Dictionary<ItemsRepeater, Rect>();
        // Starting with a completed task means an await on it before any save has run continues at
        // once.
        _duplicateResourceSave = Task.CompletedTask;
        activeKeyboardZone = KeyboardZone.ImageGrid;
        // Each of these sets is keyed by file path: the upscale set ignores case, and the
        // timelapse and watermark sets take their comparers from their own fields.
        _timelapseInFlight = new HashSet<string>(TimelapsePathComparer);
        _upscaleInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _watermarkInFlight = new HashSet<string>(WatermarkPathComparer);
        // The named controls used below (BreadcrumbItems, FolderTreeView, MainScrollViewer and
        // others) are only available after InitializeComponent has loaded the XAML, so this call
        // must come before them.
        InitializeComponent();
        WindowChromeBehavior.Attach(this);
        DataContext = viewModel;
        // DataContext was set to viewModel on the line before, so this match succeeds when
        // viewModel is not null.
        if (DataContext is MainWindowViewModel trialViewModel)
            trialViewModel.AiFeaturesDisabledByTrial += OnAiFeaturesDisabledByTrial;

        if (viewModel != null)
        {
            viewModel.FolderTreeSelectionRequested += ViewModel_FolderTreeSelectionRequested;
            viewModel.TreeArchiveInvalidated += ViewModel_TreeArchiveInvalidated;
            viewModel.TreeArchiveRejected += ViewModel_TreeArchiveRejected;
        }
        InitializeSearchCompletion();
        BreadcrumbItems.ItemTemplate = new FuncDataTemplate<FolderNode>((_, _) => BuildBreadcrumbItem());
        RecentSearchesList.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildRecentSearchItem());
        // The content builder is given no node. The tree reads each node's children from
        // FolderNode.Children.
        FolderTreeView.ItemTemplate = new FuncTreeDataTemplate<FolderNode>((_, _) => BuildFolderNodeContent(null!), node => node.Children);
        FolderTreeView.AddHandler(TreeViewItem.ExpandedEvent, FolderTreeViewItem_Expanded, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        FolderTreeView.AddHandler(TreeViewItem.CollapsedEvent, FolderTreeViewItem_Collapsed, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        // The press is handled in the tunnel phase, so the handler sees it before the tree items
        // do. Move and release also take events that are already handled, so a gesture that
        // started here keeps receiving them.
        FolderTreeView.AddHandler(PointerPressedEvent, FolderTreeView_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        FolderTreeView.AddHandler(PointerMovedEvent, FolderTreeView_PointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        FolderTreeView.AddHandler(PointerReleasedEvent, FolderTreeView_PointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Registering for both tunnel and bubble, including handled events, lets these handlers
        // see pointer input over item controls that consume it, but one event can reach a handler
        // twice.
        MainScrollViewer.AddHandler(PointerPressedEvent, MainScrollViewer_RoutedPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        MainScrollViewer.AddHandler(PointerMovedEvent, MainScrollViewer_PointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        MainScrollViewer.AddHandler(PointerReleasedEvent, MainScrollViewer_RoutedPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        MainScrollViewer.AddHandler(DragDrop.DragOverEvent, MainScrollViewer_DragAutoScrollOver, RoutingStrategies.Bubble, handledEventsToo: true);
        // A release anywhere in the window, even a handled one, clears the title-bar drag flag, so
        // a release outside the title bar cannot leave it set.
        AddHandler(PointerReleasedEvent, (_, _) => isTitleBarDragging = false, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // Both key handlers use the tunnel phase, so they run in this order before the focused
        // control receives the key.
        AddHandler(KeyDownEvent, Window_PreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, Window_NewWindowKeyDown, RoutingStrategies.Tunnel);
        InitializeKeyboardZones();
        Closing += MainWindow_Closing;
        PositionChanged += MainWindow_PositionChanged;
        Resized += MainWindow_Resized;
        Opened += MainWindow_Opened;
    }

    /// <summary>
    /// Any failure of the dialog is swallowed, so it does not reach the dispatcher from this async
    /// void handler. Nothing is shown during shutdown.
    /// </summary>
    private async void OnAiFeaturesDisabledByTrial()
    {
        if (shutdownRunning)
            return;

        try
        {
            var window = new TrialExpiredWindow();
            await window.ShowDialog(this);
        }
        catch
        {
        }
    }

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        // The flag limits layout restoration to the first Opened event.
        if (!hasRestoredWindowLayout)
        {
            await RestoreWindowLayoutAsync();
            hasRestoredWindowLayout = true;
        }
        // The window may begin closing during any await, so shutdownRunning is checked again after
        // each one.
        if (shutdownRunning)
            return;

        InitializeMetadataPanel();
        if (DataContext is MainWindowViewModel viewModel)
        {
            try
            {
                await viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                // A startup failure is reported through the view model instead of being thrown, so
                // the subscriptions below still take place.
                viewModel.ReportOpenFolderFailure("Unable to load startup folder: " + ex.Message);
            }

            if (shutdownRunning)
                return;

            // Subscribing after InitializeAsync keeps changes made during initialization away from
            // these handlers. The two explicit refreshes then cover the badge state that already
            // exists.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.SafeWriteBadgesRefreshed += (_, _) => RefreshCurrentFolderSafeWriteBadge();
            viewModel.FullFileVersionsBadgesRefreshed += (_, _) => RefreshCurrentFolderFullFileVersionsBadge();
            RefreshCurrentFolderSafeWriteBadge();
            RefreshCurrentFolderFullFileVersionsBadge();
        }

        await ShowWelcomeNoteIfDueAsync();
        // The update check is not awaited, so Opened finishes without waiting for it.
        if (!shutdownRunning)
            CheckForApplicationUpdatesOnStartupAsync();
    }

    private async Task ShowWelcomeNoteIfDueAsync()
    {
        try
        {
            // shutdownRunning is tested both before and after awaiting the check, because closing
            // can begin while it runs.
            if (!shutdownRunning && await WelcomeWindow.ShouldShowAtStartupAsync() && !shutdownRunning)
                await WelcomeWindow.ShowAsync(this);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not show the welcome note");
        }
    }

    private void InitializeMetadataPanel()
    {
        // Without a service provider the panel stays uninitialized and nothing is subscribed.
        var sp = App.Services;
        if (sp == null)
            return;

        var metadataService = sp.GetService<IFileMetadataService>();
        var catalogService = sp.GetService<ICatalogService>();
        var navigationStateService = sp.GetService<INavigationStateService>();
        var attributionQueueService = sp.GetService<IAttributionQueueService>();
        // Only these three services are required. The attribution queue, the operation gate and
        // the sidecar conflict service are passed even when they resolve to null.
        if (metadataService != null && catalogService != null && navigationStateService != null)
        {
            MetadataPanel.Initialize(metadataService, catalogService, navigationStateService, attributionQueueService, sp.GetService<IOperationGate>(), sp.GetService<ISidecarConflictService>());
            MetadataPanel.GenerateAiMetadataRequested += MetadataPanel_GenerateAiMetadataRequested;
            MetadataPanel.MetadataDraftStateChanged += MetadataPanel_MetadataDraftStateChanged;
            MetadataPanel.SearchFieldInsertionRequested += MetadataPanel_SearchFieldInsertionRequested;
        }

        if (DataContext is MainWindowViewModel mainWindowViewModel)
        {
            // The binding keeps the panel's IsSearchActive in step with the view model's
            // IsSearchMode for as long as the window lives.
            MetadataPanel.Bind(MetadataDockPanel.IsSearchActiveProperty, new Binding("IsSearchMode") { Source = mainWindowViewModel });
        }

        // This subscription does not depend on the panel having been initialized; it only needs
        // the queue service.
        if (attributionQueueService != null)
        {
            attributionQueueService.ItemCommitted += AttributionQueue_ItemCommittedForGrid;
        }
    }

    private void MetadataPanel_SearchFieldInsertionRequested(object? sender, SearchFieldInsertionEventArgs e)
    {
        if (SearchQueryTextBox is not { } box)
            return;

        var result = SearchExpressionPrinter.InsertInto(
            box.Text,
            box.SelectionStart,
            box.SelectionEnd,
            e.Insertion);
        // The text is replaced first, because changing it can move the caret. The caret and
        // selection are then placed from the result: SelectionStart 5 with SelectionLength 3
        // selects positions 5 to 8.
        box.Text = result.Text;
        box.CaretIndex = result.SelectionStart;
        box.SelectionStart = result.SelectionStart;
        box.SelectionEnd = result.SelectionStart + result.SelectionLength;
        box.Focus();
    }

    private void MetadataPanel_MetadataDraftStateChanged(object? sender, MetadataDraftStateChangedEventArgs e)
    {
        // The update is posted to the UI thread, and DataContext is read inside the posted action
        // because that action runs later.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is not MainWindowViewModel mainWindowViewModel)
                return;

            mainWindowViewModel.UpdateMetadataDraftStateByPath(e.FilePath, e.HasMetadataDraft);
            // A null HasAiDraft leaves the AI draft state untouched, and a null HasAiError counts
            // as false.
            if (e.HasAiDraft != null)
                mainWindowViewModel.UpdateAiDraftStateByPath(e.FilePath, e.HasAiDraft.GetValueOrDefault(), e.HasAiError ?? false);
        });
    }

    private void AttributionQueue_ItemCommittedForGrid(object? sender, AttributionItemCommittedEventArgs e)
    {
        // The view model is updated on the UI thread because the queue's event may be raised
        // elsewhere.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainWindowViewModel mainWindowViewModel)
                mainWindowViewModel.UpdateAiDraftStateByPath(e.FilePath, e.HasStoredAiDraft, e.HasStoredAiError);
        });
    }

    private async void MetadataPanel_GenerateAiMetadataRequested(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;
        // The trial check comes before the selection is read, so a denied feature does nothing.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging"))
            return;

        var selection = viewModel.GetSelectedImages();
        // Any count other than one, zero included, opens the batch window. If building the batch
        // fails, the window still opens with an empty batch.
        if (selection.Count != 1)
        {
            IReadOnlyList<AttributionSourceFile> batch = Array.Empty<AttributionSourceFile>();
            try
            {
                batch = await BuildAttributionSelectionAsync(selection);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to build AI attribution selection from metadata panel.");
            }

            OpenAiAttributionWindow(batch);
            return;
        }

        await GenerateAiDraftForSingleFileAsync(selection[0]);
    }

    /// <summary>An archive opened in the browser is invalid: its folder is selected in the tree and the archive tree cleared.</summary>
    private async void ArchiveView_InvalidArchive(object? sender, ArchiveNotSupportedException error)
    {
        // Events from a browser that is no longer the current ArchiveView are ignored.
        if (sender is not ArchiveBrowserView browser ||
            !ReferenceEquals(browser, ArchiveView) ||
            DataContext is not MainWindowViewModel viewModel)
            return;

        await NavigateGuardedAsync(async () =>
        {
            var node = await SelectArchiveFolderInTreeAsync(viewModel, browser.ArchivePath);
            // The view is compared again after the await, because navigation may have replaced the
            // browser in the meantime.
            if (node != null && ReferenceEquals(browser, ArchiveView))
                viewModel.ClearInvalidArchiveTree(node, browser.ArchiveVersion, error);
        });
    }

    private async void ArchiveView_CloseRequested(object? sender, EventArgs e)
    {
        if (sender is not ArchiveBrowserView browser ||
            !ReferenceEquals(browser, ArchiveView) ||
            DataContext is not MainWindowViewModel viewModel)
            return;

        // The parent is read before CloseArchiveView disposes the browser. A root path gives null
        // here, and then the view only closes.
        var parent = Path.GetDirectoryName(browser.ArchivePath);
        CloseArchiveView();
        if (parent != null)
            await NavigateGuardedAsync(() => viewModel.OpenChosenFolderAsync(parent));
    }

    private async void ViewModel_TreeArchiveInvalidated(object? sender, string path)
    {
        // The handler acts only when the invalidated path matches the open archive under
        // PathStringComparison.
        if (sender is not MainWindowViewModel viewModel ||
            ArchiveView is not { } browser ||
            !string.Equals(browser.ArchivePath, path, PathStringComparison))
            return;

        CloseArchiveView();
        await NavigateGuardedAsync(() =>
            viewModel.CloseArchiveViewForInvalidatedTreeArchiveAsync(path));
    }

    /// <summary>Disposes the archive view, hides its host and restores the floating metadata window.</summary>
    private void CloseArchiveView()
    {
        DisposeArchiveBrowser();
        ArchiveHost.IsVisible = false;
        // The floating window is shown again only when it was marked for restore, the window is
        // not shutting down and it exists but is hidden. The flag is cleared in every case.
        if (restoreFloatingMetadata && !shutdownRunning && _floatingMetadataWindow is { IsVisible: false } floating)
            floating.Show(this);
        restoreFloatingMetadata = false;
    }

    /// <summary>
    /// Cancels a pending tree navigation, detaches the live archive view's handlers and disposes it.
    /// </summary>
    private void DisposeArchiveBrowser()
    {
        // Cancelling first stops a pending tree navigation from acting on a disposed browser.
        // Detaching the handlers stops the disposed view from calling back.
        archiveTreeNavigation?.Cancel();
        var browser = ArchiveView;
        if (browser == null)
            return;

        browser.FolderChanged -= ArchiveView_FolderChanged;
        browser.CloseRequested -= ArchiveView_CloseRequested;
        browser.InvalidArchive -= ArchiveView_InvalidArchive;
        browser.Dispose();
        ArchiveHost.Content = null;
    }

    private void UpdateAstroMenuVisibility()
    {
        if (PreviewCtxAstroSessions == null)
            return;
        // Without a MainWindowViewModel the selection is null and the item stays hidden.
        var selection = (DataContext as MainWindowViewModel)?.GetSelectedImages();
        PreviewCtxAstroSessions.IsVisible = selection != null &&
            selection.Any(i => MediaFileSupport.IsAstroFramePath(i.FilePath));
    }

    private async void AstroSessionsMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await OpenAstroSessionsAsync();

    private async void AstroSessionsToolsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The folder of the selected frames comes first, then the session root of the current
        // folder. When neither exists, an error is reported.
        var folder = DataContext is MainWindowViewModel viewModel
            ? SelectedAstroFolder(viewModel) ?? AstroRootOf(viewModel.CurrentFolderPath)
            : null;
        if (folder == null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderAstro"));
            return;
        }
        await OpenAstroSessionsAsync(folder);
    }

    private async void FolderAstroSessionsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        // Placeholders, blank paths and folders that no longer exist on disk are refused before
        // the astro window opens.
        if (node == null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath)
            || !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderAstro"));
            return;
        }
        // The clicked folder is normalized to its session root.
        await OpenAstroSessionsAsync(AstroRootOf(node.FullPath));
    }

    /// <summary>
    /// Shows the astro item only where astro frames are actually present —
    /// in the folder's own entries or in a Lights folder directly underneath it.
    /// </summary>
    private void UpdateFolderAstroVisibility(FolderNode? node)
    {
        if (FolderCtxAstroSessions == null)
            return;
        // Placeholder, network host and virtual group nodes never show the item, and the disk is
        // probed only for real paths.
        FolderCtxAstroSessions.IsVisible = node != null && !node.IsPlaceholder
            && !node.IsNetworkHost && !node.IsVirtualGroup
            && !string.IsNullOrWhiteSpace(node.FullPath)
            && HoldsAstroFrames(node.FullPath);
    }

    /// <summary>Cheap, read-only, top-level probes only — never a recursive scan.</summary>
    private static bool HoldsAstroFrames(string folder)
    {
        // With "D:\M31" holding no frames, the probe moves on to "D:\M31\Lights" and checks only
        // the top level there.
        if (HasAstroFrame(folder))
            return true;
        try
        {
            var lights = Path.Combine(folder, "Lights");
            if (Directory.Exists(lights) && HasAstroFrame(lights))
                return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return false;
    }

    private static bool HasAstroFrame(string folder)
    {
        try
        {
            // Any stops at the first frame it finds. The enumeration is lazy, so errors raised
            // while iterating are still caught here.
            return Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
                .Any(MediaFileSupport.IsAstroFramePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task OpenAstroSessionsAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;
        var folder = SelectedAstroFolder(viewModel);
        if (folder == null)
            return;
        // The first astro frame in the selection, or null when there is none, is passed on so the
        // session window can reveal it.
        var frame = viewModel.GetSelectedImages()
            .FirstOrDefault(i => MediaFileSupport.IsAstroFramePath(i.FilePath))
            ?.FilePath;
        await OpenAstroSessionsAsync(folder, frame);
    }

    private async Task OpenAstroSessionsAsync(string? folder, string? revealFramePath = null)
    {
        // The trial check runs before any service is resolved. A missing registration makes
        // GetRequiredService throw, and that is logged below.
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "astro"))
            return;
        try
        {
            var services = App.Services;
            if (services == null)
                return;
            var window = new AstroSessionWindow(
                folder,
                services.GetRequiredService<IAstroSessionService>(),
                services.GetRequiredService<IAstroCatalogAnalysisService>(),
                services.GetRequiredService<IAstroRegistrationService>(),
                services.GetRequiredService<IAstroIntegrationService>(),
                services.GetRequiredService<AstroSessionRepository>(),
                services.GetRequiredService<AstroFrameAnalysisRepository>(),
                services.GetRequiredService<AstroRegistrationRepository>(),
                services.GetRequiredService<AstroIntegrationRepository>(),
                revealFramePath);
            // The session window is modal, so this handler waits until it is closed.
            await window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[ASTRO] The astro window could not be opened for {Folder}.", folder);
        }
    }

    /// <summary>
    /// A folder menu acts on the single folder holding the selected astro frames,
    /// normalized to its session root.
    /// </summary>
    private static string? SelectedAstroFolder(MainWindowViewModel viewModel)
    {
        // Folders are compared ignoring case. Frames in "D:\A\Lights" and "d:\a\lights" count as
        // one folder, while frames from two folders give null.
        var folders = viewModel.GetSelectedImages()
            .Where(i => MediaFileSupport.IsAstroFramePath(i.FilePath))
            .Select(i => Path.GetDirectoryName(i.FilePath))
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return folders.Count == 1 ? AstroRootOf(folders[0]) : null;
    }

    /// <summary>
    /// The session folder behind a clicked astro folder. A folder at or directly under a root
    /// stays its own session. Otherwise the parent is the session when it holds the app's
    /// state directory or when the clicked folder is its Lights folder.
    /// </summary>
    private static string? AstroRootOf(string? folder)
    {
        // A blank or missing folder has no session and gives null.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;
        var parent = Directory.GetParent(folder)?.FullName;
        if (parent == null)
            return folder; // filesystem root — never walk past it
        if (Directory.GetParent(parent) == null)
            return folder; // folder sits directly under a drive root
        // A folder deeper than a drive root hands over to its parent when the parent holds the
        // app's state directory, whatever the folder's own name. So "D:\Astro\M31\Flats" opens
        // "D:\Astro\M31" once "D:\Astro\M31\.sytario" exists.
        if (Directory.Exists(Path.Combine(parent, ".sytario")))
            return parent;
        // With no state directory in the parent, only a folder named Lights hands over to it.
        // "D:\Astro\M31\Lights" opens "D:\Astro\M31", and "D:\Astro\M31\Darks" stays itself.
        if (!string.Equals(Path.GetFileName(folder), "Lights", StringComparison.OrdinalIgnoreCase))
            return folder;
        return parent;
    }
}
