/*
 * Handles the main window's tool-related menu commands: subfolder icon-size choices, moving the
 * metadata panel between its dock and a floating window, and opening the AI attribution, AI queue,
 * release, stock and image-analysis windows. Most tool windows are kept in a field. A click on a
 * visible one restores and activates it instead of creating a second window, and its Closed
 * handler unsubscribes and clears the field. Services are resolved from App.Services. When a
 * required one is missing, an error is reported through ReportPendingOrError and nothing opens.
 * The AI attribution selection is built by mapping the selected images to file ids in the current
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.VisualIntelligence;
using SytaRio.Astro;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-syncs the check marks with the view model each time the menu opens, so a size changed
    /// elsewhere is reflected. An item whose Tag is not a string passes null to Parse.
    /// </summary>
    private void SubfolderStripContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        foreach (var menuItem in SubfolderIconSizeMenuItems())
        {
            var itemSize = FolderCardIconSizes.Parse(menuItem.Tag as string);
            menuItem.IsChecked = itemSize == vm.SubfolderIconSize;
        }
    }

    /// <summary>
    /// If the sender is not a MenuItem, or its Tag is not a string that parses to a size, the
    /// current setting is left unchanged.
    /// </summary>
    private void SubfolderIconSizeMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        if (sender is MenuItem item
            && item.Tag is string text
            && FolderCardIconSizes.Parse(text) is FolderCardIconSize size)
        {
            vm.SubfolderIconSize = size;
        }
    }

    /// <summary>
    /// Every MenuItem directly in the SubfolderCtxView menu counts as a size choice. OfType skips
    /// separators and any other entries that are not MenuItem.
    /// </summary>
    private IEnumerable<MenuItem> SubfolderIconSizeMenuItems()
        => SubfolderCtxView.Items.OfType<MenuItem>();

    /// <summary>
    /// If a floating window is already visible it is only brought to the front. Otherwise the same
    /// MetadataPanel control instance is moved out of the docked layout into a new floating window.
    /// </summary>
    private void MetadataFloatingMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        if (_floatingMetadataWindow is { IsVisible: true })
        {
            _floatingMetadataWindow.Activate();
            return;
        }

        // A control can have only one visual parent, so the panel must be detached before it
        // becomes the floating host's content. If its parent is not a Panel, removal from
        // MetadataDockHost is tried instead.
        if (MetadataPanel.Parent is Panel oldParent)
            oldParent.Children.Remove(MetadataPanel);
        else
            MetadataDockHost.Children.Remove(MetadataPanel);

        vm.SetMetadataPanelState("expanded");
        vm.SetMetadataPanelFloating(true);

        _floatingMetadataWindow = new FloatingMetadataWindow();
        _floatingMetadataWindow.Host.Content = MetadataPanel;
        _floatingMetadataWindow.Closed += FloatingMetadataWindow_Closed;
        _floatingMetadataWindow.Show(this);
    }

    /// <summary>
    /// Runs however the floating window closes. CloseEntirely is read before the field is cleared
    /// and decides whether the redocked panel ends up closed or expanded.
    /// </summary>
    private void FloatingMetadataWindow_Closed(object? sender, EventArgs e)
    {
        var wasClosed = _floatingMetadataWindow?.CloseEntirely == true;

        if (_floatingMetadataWindow != null)
        {
            // Clearing Host.Content detaches the panel so it can be re-added below. Unsubscribing
            // and nulling the field make the next float build a fresh window.
            _floatingMetadataWindow.Host.Content = null;
            _floatingMetadataWindow.Closed -= FloatingMetadataWindow_Closed;
            _floatingMetadataWindow = null;
        }

        // The guard avoids adding the panel twice if it already has a parent; it goes into row 1
        // of the dock host.
        if (MetadataPanel.Parent == null)
        {
            Grid.SetRow(MetadataPanel, 1);
            MetadataDockHost.Children.Add(MetadataPanel);
        }

        if (DataContext is MainWindowViewModel vm)
        {
            vm.SetMetadataPanelFloating(false);
            vm.SetMetadataPanelState(wasClosed ? "closed" : "expanded");
        }
    }

    /// <summary>
    /// While the panel floats, showing it means focusing the floating window rather than changing
    /// the docked state.
    /// </summary>
    private void MetadataShowMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        if (_floatingMetadataWindow is { IsVisible: true })
        {
            _floatingMetadataWindow.Activate();
            return;
        }

        vm.SetMetadataPanelState("expanded");
    }

    /// <summary>
    /// The trial guard for "ai.tagging" runs before any work. If building the selection throws, the
    /// failure is logged and the window still opens with an empty selection.
    /// </summary>
    private async void AiAttributionMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging"))
            return;

        IReadOnlyList<AttributionSourceFile> selection = Array.Empty<AttributionSourceFile>();
        try
        {
            selection = await BuildAttributionSelectionAsync(viewModel.GetSelectedImages());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to build AI attribution selection.");
        }

        OpenAiAttributionWindow(selection);
    }

    private void AiQueueMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        OpenAiQueueWindow();
    }

    /// <summary>
    /// Returns an empty list when nothing is selected, when no folder is open, when the catalog
    /// service is missing, or when the loaded catalog belongs to a folder other than the one being
    /// browsed.
    /// </summary>
    private async Task<IReadOnlyList<AttributionSourceFile>> BuildAttributionSelectionAsync(IReadOnlyList<ImageFileItem> selectedImages)
    {
        if (selectedImages.Count == 0)
            return Array.Empty<AttributionSourceFile>();

        if (DataContext is not MainWindowViewModel viewModel || string.IsNullOrWhiteSpace(viewModel.CurrentFolderPath))
            return Array.Empty<AttributionSourceFile>();

        var catalogService = App.Services?.GetService<ICatalogService>();
        if (catalogService == null)
            return Array.Empty<AttributionSourceFile>();

        var folderPath = viewModel.CurrentFolderPath;
        var catalogState = catalogService.Current;
        if (catalogState == null || !PathsEqual(catalogState.FolderPath, folderPath))
            return Array.Empty<AttributionSourceFile>();

        // Keys are absolute image paths, compared without case; values are folder-relative paths
        // with forward slashes. For example, folder C:\Photos and image C:\Photos\Trip\a.jpg give
        // "Trip/a.jpg".
        var relativePathByImage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in selectedImages)
        {
            // A path that GetRelativePath rejects is skipped on its own, so one bad path does not
            // empty the whole selection.
            try
            {
                var relativePath = Path.GetRelativePath(folderPath, image.FilePath).Replace('\\', '/');
                if (!string.IsNullOrWhiteSpace(relativePath))
                    relativePathByImage[image.FilePath] = relativePath;
            }
            catch
            {
            }
        }

        if (relativePathByImage.Count == 0)
            return Array.Empty<AttributionSourceFile>();

        var catalogFiles = await catalogService.GetFilesByRelativePathsAsync(relativePathByImage.Values.ToList());
        // While the lookup was awaited, the catalog or the browsed folder may have changed, and
        // results from the old catalog are then discarded. ReferenceEquals compares the state
        // object itself, so reloading the same folder also counts as a change.
        if (!ReferenceEquals(catalogService.Current, catalogState)
            || !PathsEqual(viewModel.CurrentFolderPath, folderPath))
        {
            return Array.Empty<AttributionSourceFile>();
        }

        // Catalog paths are normalised to forward slashes to match the keys built above. If
        // several records share a path ignoring case, the first record's FileId is used.
        var fileIdByRelativePath = catalogFiles
            .Where(file => !string.IsNullOrWhiteSpace(file.RelativePath))
            .GroupBy(file => file.RelativePath.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().FileId, StringComparer.OrdinalIgnoreCase);

        var result = new List<AttributionSourceFile>();
        // Images with no catalog record are dropped, so the result can be shorter than the
        // selection.
        foreach (var (filePath, relativePath) in relativePathByImage)
        {
            if (!fileIdByRelativePath.TryGetValue(relativePath, out var fileId))
                continue;

            result.Add(new AttributionSourceFile
            {
                FileId = fileId,
                CatalogId = catalogState.Id,
                CatalogFolderPath = catalogState.FolderPath,
                CatalogDatabasePath = catalogState.DatabasePath,
                FilePath = filePath,
                RelativePath = relativePath
            });
        }

        return result;
    }

    /// <summary>
    /// Only one attribution window is kept. A visible one is restored from minimized and gets the
    /// new selection only when it is non-empty, so a null selection from the queue leaves its
    /// current files in place.
    /// </summary>
    private void OpenAiAttributionWindow(IReadOnlyList<AttributionSourceFile>? selection = null)
    {
        if (_aiAttributionWindow is { IsVisible: true })
        {
            if (_aiAttributionWindow.WindowState == WindowState.Minimized)
                _aiAttributionWindow.WindowState = WindowState.Normal;
            if (selection != null && selection.Count > 0)
                _aiAttributionWindow.SetSelection(selection);
            _aiAttributionWindow.Activate();
            return;
        }

        var services = App.Services;
        if (services == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_AiServicesUnavailable"));
            return;
        }

        // GetRequiredService throws when any service is unregistered. The exception is logged, its
        // message is reported, and no window is shown.
        try
        {
            _aiAttributionWindow = new AiAttributionWindow(
                services.GetRequiredService<IAttributionQueueService>(),
                services.GetRequiredService<IAiModerationService>(),
                services.GetRequiredService<INavigationStateService>(),
                services.GetRequiredService<ICatalogService>(),
                services.GetRequiredService<IGeoPlaceResolverService>(),
                services.GetRequiredService<IMetadataValidationService>(),
                services.GetRequiredService<IStockProfileService>(),
                services.GetRequiredService<IOpenRouterQuotaService>(),
                services.GetRequiredService<IAiQualityPipelineService>(),
                services.GetRequiredService<IAutoContextService>());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to create AI Attribution window.");
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_OpenAiAttrFailedFormat", ex.Message));
            return;
        }

        // The selection is applied before Show, so the window opens already holding these files.
        if (selection != null && selection.Count > 0)
            _aiAttributionWindow.SetSelection(selection);

        _aiAttributionWindow.PreviewBadgeStateChanged += AiAttributionWindow_PreviewBadgeStateChanged;
        _aiAttributionWindow.Closed += AiAttributionWindow_Closed;
        _aiAttributionWindow.Show(this);
    }

    /// <summary>
    /// Uses the same single-instance pattern as the attribution window. A preferred job is focused
    /// without awaiting, both for an existing window and for a new one.
    /// </summary>
    private void OpenAiQueueWindow(Guid? preferredJobId = null)
    {
        if (_aiQueueWindow is { IsVisible: true })
        {
            if (_aiQueueWindow.WindowState == WindowState.Minimized)
                _aiQueueWindow.WindowState = WindowState.Normal;
            _aiQueueWindow.Activate();
            if (preferredJobId.HasValue)
                _ = _aiQueueWindow.FocusJobAsync(preferredJobId.Value);
            return;
        }

        var services = App.Services;
        if (services == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_AiServicesUnavailable"));
            return;
        }

        try
        {
            _aiQueueWindow = new AiQueueWindow(
                services.GetRequiredService<IAttributionQueueService>(),
                services.GetRequiredService<IAiModerationService>());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to create AI Queue window.");
            ReportPendingOrError(Localization.Localizer.TrFormat("MainWindowCb_Err_OpenAiQueueFailedFormat", ex.Message));
            return;
        }

        _aiQueueWindow.ModerationRequested += AiQueueWindow_ModerationRequested;
        _aiQueueWindow.Closed += AiQueueWindow_Closed;
        // The Task from ShowDialog is not awaited, so the job focus below is requested right after
        // the dialog opens, not after it closes.
        _aiQueueWindow.ShowDialog(this);

        if (preferredJobId.HasValue)
            _ = _aiQueueWindow.FocusJobAsync(preferredJobId.Value);
    }

    /// <summary>
    /// Opens or reuses the attribution window without a selection, then focuses the job. The null
    /// check covers the case where creating the window failed.
    /// </summary>
    private void AiQueueWindow_ModerationRequested(object? sender, Guid jobId)
    {
        OpenAiAttributionWindow();

        if (_aiAttributionWindow != null)
            _ = _aiAttributionWindow.FocusJobAsync(jobId);
    }

    /// <summary>
    /// Reloads the metadata panel when the attribution window reports badge changes for any file
    /// the panel shows. Both sides keep only existing files, as full paths compared without case.
    /// For example, a panel on a.jpg and an event listing a.jpg and b.jpg overlap, which triggers a
    /// reload. Any exception while checking is swallowed.
    /// </summary>
    private void AiAttributionWindow_PreviewBadgeStateChanged(object? sender, MetadataPreviewBadgeStateChangedEventArgs e)
    {
        if (sender == null)
            return;

        try
        {
            var currentPaths = MetadataPanel.CurrentFilePaths
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (currentPaths.Count == 0)
                return;

            var changedPaths = e.FilePaths
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The reload receives the panel's own CurrentFilePaths, not the filtered set, and is
            // not awaited.
            if (currentPaths.Overlaps(changedPaths))
                _ = MetadataPanel.LoadFilesAsync(MetadataPanel.CurrentFilePaths);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detaches both handlers and clears the field, so the next menu click constructs a new window.
    /// </summary>
    private void AiAttributionWindow_Closed(object? sender, EventArgs e)
    {
        if (_aiAttributionWindow != null)
        {
            _aiAttributionWindow.PreviewBadgeStateChanged -= AiAttributionWindow_PreviewBadgeStateChanged;
            _aiAttributionWindow.Closed -= AiAttributionWindow_Closed;
        }
        _aiAttributionWindow = null;
    }

    private void AiQueueWindow_Closed(object? sender, EventArgs e)
    {
        if (_aiQueueWindow != null)
        {
            _aiQueueWindow.ModerationRequested -= AiQueueWindow_ModerationRequested;
            _aiQueueWindow.Closed -= AiQueueWindow_Closed;
        }
        _aiQueueWindow = null;
    }

    /// <summary>
    /// The library and import services are required. The maintenance and library services are
    /// looked up the same way but may reach the constructor as null.
    /// </summary>
    private void ReleaseManagerMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (_releaseManagerWindow is { IsVisible: true })
        {
            if (_releaseManagerWindow.WindowState == WindowState.Minimized)
                _releaseManagerWindow.WindowState = WindowState.Normal;
            _releaseManagerWindow.Activate();
            return;
        }

        var releaseLibraryService = App.Services?.GetService<IReleaseLibraryService>();
        var releaseImportService = App.Services?.GetService<IReleaseImportService>();
        if (releaseLibraryService == null || releaseImportService == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_ReleaseServicesUnavailable"));
            return;
        }

        var releaseMaintenanceService = App.Services?.GetService<IReleaseMaintenanceService>();
        var libraryService = App.Services?.GetService<ILibraryService>();
        _releaseManagerWindow = new ReleaseManagerWindow(releaseLibraryService, releaseImportService, releaseMaintenanceService, libraryService);
        // The lambda clears the field when the window closes, so the visibility check above sees
        // no window afterwards.
        _releaseManagerWindow.Closed += (_, _) => _releaseManagerWindow = null;
        _releaseManagerWindow.ShowDialog(this);
    }

    private void ReleaseSubjectLibraryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (_releaseSubjectLibraryWindow is { IsVisible: true })
        {
            if (_releaseSubjectLibraryWindow.WindowState == WindowState.Minimized)
                _releaseSubjectLibraryWindow.WindowState = WindowState.Normal;
            _releaseSubjectLibraryWindow.Activate();
            return;
        }

        var releaseLibraryService = App.Services?.GetService<IReleaseLibraryService>();
        if (releaseLibraryService == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_ReleaseLibraryUnavailable"));
            return;
        }

        _releaseSubjectLibraryWindow = new ReleaseSubjectLibraryWindow(releaseLibraryService);
        _releaseSubjectLibraryWindow.Closed += (_, _) => _releaseSubjectLibraryWindow = null;
        _releaseSubjectLibraryWindow.ShowDialog(this);
    }

    /// <summary>
    /// Same single-instance pattern as the release windows, with only the stock library service
    /// required.
    /// </summary>
    private void StockManagerMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (_stockManagerWindow is { IsVisible: true })
        {
            if (_stockManagerWindow.WindowState == WindowState.Minimized)
                _stockManagerWindow.WindowState = WindowState.Normal;
            _stockManagerWindow.Activate();
            return;
        }

        var stockLibraryService = App.Services?.GetService<IStockLibraryService>();
        if (stockLibraryService == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_StockLibraryUnavailable"));
            return;
        }

        _stockManagerWindow = new StockManagerWindow(stockLibraryService);
        _stockManagerWindow.Closed += (_, _) => _stockManagerWindow = null;
        _stockManagerWindow.ShowDialog(this);
    }

    /// <summary>
    /// Only the first selected item is analysed, and it must exist on disk and be a previewable
    /// image. The selection is checked before the trial guard and the availability prompt, so an
    /// invalid selection is reported without prompting.
    /// </summary>
    private async void AnalyzeImageMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        var selectedImages = viewModel.GetSelectedImages();
        var target = selectedImages.FirstOrDefault();
        bool isImageFile = target != null
            && File.Exists(target.FilePath)
            && MediaFileSupport.IsPreviewableImagePath(target.FilePath);

        if (target == null || !isImageFile)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_SelectImageAnalyze"));
            return;
        }
        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.analysis"))
            return;

        if (!await EnsureVisualAnalysisAvailableAsync())
            return;

        var services = App.Services;
        var visualAnalysisService = services?.GetService<IVisualAnalysisService>();
        var analysisImageService = services?.GetService<IAnalysisImageService>();
        var catalogService = services?.GetService<ICatalogService>();
        var edgeArtifactTrimService = services?.GetService<IEdgeArtifactTrimService>();
        var edgeArtifactTrimSettingsStore = services?.GetService<IEdgeArtifactTrimSettingsStore>();

        if (visualAnalysisService == null
            || analysisImageService == null
            || catalogService == null
            || edgeArtifactTrimService == null
            || edgeArtifactTrimSettingsStore == null)
        {
            ReportPendingOrError(Localization.Localizer.Tr("MainWindowCb_Err_VisualAnalysisUnavailable"));
            return;
        }

        // The window is not kept in a field, so each click opens a new one. ShowDialog is not
        // awaited, so Activate runs immediately after it.
        var analysisWindow = new ImageAnalysisWindow(
            target.FilePath,
            visualAnalysisService,
            analysisImageService,
            catalogService,
            edgeArtifactTrimService,
            edgeArtifactTrimSettingsStore);
        analysisWindow.ShowDialog(this);
        analysisWindow.Activate();
    }

    /// <summary>
    /// A missing availability service is treated as available. Otherwise the setup dialog is shown,
    /// and if the user accepts, settings open on the AI provider tab with its packages section.
    /// </summary>
    private async Task<bool> EnsureVisualAnalysisAvailableAsync()
    {
        var availability = App.Services?.GetService<IVisualAnalysisAvailabilityService>();
        if (availability == null || availability.VisualAnalysisAvailable)
            return true;

        var openSettings = await ShowAiSetupRequiredDialogAsync();
        if (openSettings)
            await OpenSettingsToAiProviderTabAsync(packagesTab: true);

        // Returns false even when settings were opened, so the user must start the analysis again
        // after installing the package.
        return false;
    }
}
