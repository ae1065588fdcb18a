using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Archives;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Members of the main window that its partial files call and no file defines: tree and grid
/// lookups, focus checks, the archive view in the gallery's place, and the transfer rule.
/// </summary>
public partial class MainWindow
{
    /// <summary>Source names carried by a drag payload, so a drop can tell where it started.</summary>
    private const string PreviewGridDragSource = "preview-grid";
    private const string FolderTreeDragSource = "folder-tree";

    /// <summary>The archive browser shown in the gallery's place, if any.</summary>
    private ArchiveBrowserView? ArchiveView => ArchiveHost.Content as ArchiveBrowserView;

    /// <summary>The folder a tree context command acts on: the right-clicked node, else the selected one.</summary>
    private FolderNode? GetFolderContextNode()
        => folderContextNode ?? FolderTreeView.SelectedItem as FolderNode;

    /// <summary>The nearest data context of type <typeparamref name="T"/> from the control up its visual parents.</summary>
    private static T? FindDataContext<T>(Control? control) where T : class
    {
        for (Visual? current = control; current is not null; current = current.GetVisualParent())
        {
            if (current is StyledElement { DataContext: T context })
                return context;
        }

        return null;
    }

    private static bool IsVisualDescendantOf(Control? control, Visual ancestor)
        => control is not null && (ReferenceEquals(control, ancestor) || ancestor.IsVisualAncestorOf(control));

    private bool IsTextInputFocused()
        => FocusManager?.GetFocusedElement() is TextBox;

    private bool IsFolderTreeFocused()
        => FocusManager?.GetFocusedElement() is Control focused && IsVisualDescendantOf(focused, FolderTreeView);

    /// <summary>The gallery card (the control whose Tag is the image) that holds the control.</summary>
    private static Control? FindImageCardControl(Control control)
    {
        for (Visual? current = control; current is not null; current = current.GetVisualParent())
        {
            if (current is Control { Tag: ImageFileItem } card)
                return card;
        }

        return null;
    }

    /// <summary>Columns that fit the gallery's width when no laid-out repeater can say.</summary>
    private int GetApproximateItemsPerRow(MainWindowViewModel viewModel)
        => Math.Max(1, (int)(MainScrollViewer.Viewport.Width / Math.Max(1, viewModel.PanelItemWidth)));

    /// <summary>Rows that fit the gallery's height, for Page Up and Page Down.</summary>
    private int GetApproximatePageRows(MainWindowViewModel viewModel)
        => Math.Max(1, (int)(MainScrollViewer.Viewport.Height / Math.Max(1, viewModel.PanelItemHeight)));

    /// <summary>
    /// A folder may not be moved or copied into itself or into one of its own subfolders.
    /// </summary>
    private static bool CanTransferEntriesIntoFolder(IReadOnlyList<string> paths, string? targetFolder)
    {
        if (string.IsNullOrWhiteSpace(targetFolder))
            return false;

        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetFolder));
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                continue;
            var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (string.Equals(source, target, PathStringComparison)
                || target.StartsWith(source + Path.DirectorySeparatorChar, PathStringComparison))
                return false;
        }

        return true;
    }

    /// <summary>The screen position of the mouse pointer; only Windows can report it outside a pointer event.</summary>
    private static bool TryGetCursorPosition(out PixelPoint position)
    {
        if (OperatingSystem.IsWindows() && GetCursorPos(out var point))
        {
            position = new PixelPoint(point.X, point.Y);
            return true;
        }

        position = default;
        return false;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// Shows a folder inside an archive in the gallery's place: the open browser moves there, or a
    /// new browser opens the archive (always when a refresh is forced).
    /// </summary>
    private void ShowArchiveFolder(MainWindowViewModel viewModel, string archivePath, string internalFolder, bool forceRefresh)
    {
        if (!forceRefresh
            && ArchiveView is { } open
            && string.Equals(open.ArchivePath, archivePath, PathStringComparison))
        {
            open.NavigateToFolder(internalFolder);
            return;
        }

        DisposeArchiveBrowser();
        var browser = new ArchiveBrowserView(archivePath, viewModel.ArchiveBrowserService, internalFolder);
        browser.FolderChanged += ArchiveView_FolderChanged;
        browser.CloseRequested += ArchiveView_CloseRequested;
        browser.InvalidArchive += ArchiveView_InvalidArchive;
        ArchiveHost.Content = browser;
        ArchiveHost.IsVisible = true;
        // The floating metadata window has nothing to show for archive entries; it comes back when
        // the archive view closes.
        if (_floatingMetadataWindow is { IsVisible: true } floating)
        {
            restoreFloatingMetadata = true;
            floating.Hide();
        }
    }

    /// <summary>Keeps the tree on the archive folder the browser moved to.</summary>
    private async void ArchiveView_FolderChanged(object? sender, string folder)
    {
        if (sender is not ArchiveBrowserView browser
            || !ReferenceEquals(browser, ArchiveView)
            || DataContext is not MainWindowViewModel viewModel)
            return;

        await NavigateGuardedAsync(async () =>
        {
            await SelectArchiveFolderInTreeAsync(viewModel, browser.ArchivePath, folder);
        });
    }

    /// <summary>Selects the tree node of a folder inside an archive; null when the tree has no such node.</summary>
    private async Task<FolderNode?> SelectArchiveFolderInTreeAsync(MainWindowViewModel viewModel, string archivePath, string internalFolder = "")
    {
        archiveTreeNavigation?.Cancel();
        var navigation = new CancellationTokenSource();
        archiveTreeNavigation = navigation;
        try
        {
            var node = await viewModel.SelectArchiveDirectoryAsync(archivePath, internalFolder, navigation.Token);
            if (node is not null && !navigation.IsCancellationRequested)
            {
                isApplyingFolderTreeSelection = true;
                try { FolderTreeView.SelectedItem = node; }
                finally { isApplyingFolderTreeSelection = false; }
            }

            return node;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            if (ReferenceEquals(archiveTreeNavigation, navigation))
                archiveTreeNavigation = null;
            navigation.Dispose();
        }
    }

    /// <summary>The tree refused an archive: an open browser on it shows why instead of its listing.</summary>
    private void ViewModel_TreeArchiveRejected(FolderNode node, (long Length, long Modified) version, ArchiveNotSupportedException error)
    {
        if (ArchiveView is { } browser && string.Equals(browser.ArchivePath, node.FullPath, PathStringComparison))
            browser.RejectArchive(error);
    }

    /// <summary>Makes the chosen release validation profile the active one.</summary>
    private async void OnValidationProfileSelected(IReleaseLibraryService library, ReleaseValidationProfileRecord profile, string code)
    {
        try
        {
            await library.SetActiveValidationProfileAsync(code);
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.StatusMessage = Localizer.TrFormat("MainWindow_Status_ValidationProfileFormat", profile.DisplayName);
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindow_Status_ValidationProfileFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Template of the folder tree's expander toggle: a chevron that points right, and down while
    /// the node is expanded, on a transparent face that takes the clicks.
    /// </summary>
    private static FuncControlTemplate<ToggleButton> CreateFolderExpanderTemplate() =>
        new((toggle, _) =>
        {
            var chevron = new ShapePath
            {
                Data = Geometry.Parse("M 0,0 L 4,4 L 0,8"),
                StrokeThickness = 1.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            chevron.Bind(ShapePath.StrokeProperty, chevron.GetResourceObservable("AppSecondaryForegroundBrush"));
            chevron.Bind(Visual.RenderTransformProperty, new Binding(nameof(ToggleButton.IsChecked))
            {
                Source = toggle,
                Converter = new FuncValueConverter<bool?, ITransform?>(isChecked => isChecked == true ? new RotateTransform(90) : null),
            });
            return new Border { Background = Brushes.Transparent, Child = chevron };
        });
}
