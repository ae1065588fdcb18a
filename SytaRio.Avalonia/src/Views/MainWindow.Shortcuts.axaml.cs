/*
 * Routes main-window key presses to search, folder-tree, archive and image-grid actions, testing
 * them in a fixed order where the first match marks the event handled and stops. Ctrl+F and Ctrl+O
 * work everywhere. While an archive view is open, every other key except F5 is ignored. Escape and
 * F5 come next, then a focused text box takes every remaining key. Folder-tree shortcuts are tried
 * before the image shortcuts that share the same keys.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using SytaRio.AI.Abstractions;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // HasFlag lets Ctrl+F match even with extra modifiers such as Shift, whereas the other
        // shortcuts compare modifiers exactly. The archive view is closed first so search mode is
        // shown in its place.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            CloseArchiveView();
            vm.EnterSearchMode();
            SearchQueryTextBox.Focus();
            e.Handled = true;
            return;
        }

        // Ctrl+O, the Open folder item's gesture; the item's handler closes an archive view itself.
        if (e.Key == Key.O && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            OpenFolderMenuItem_Click(this, e);
            return;
        }

        // With an archive open, the method returns here without marking other keys handled, so
        // only F5 acts; it reloads the archive's current folder with forceRefresh.
        if (ArchiveView is { } archiveView)
        {
            if (e.Key == Key.F5)
            {
                ShowArchiveFolder(vm, archiveView.ArchivePath, archiveView.CurrentFolder, forceRefresh: true);
                e.Handled = true;
            }

            return;
        }

        // Escape is claimed only in search mode; otherwise it passes through unhandled.
        if (e.Key == Key.Escape && vm.IsSearchMode)
        {
            vm.ExitSearchMode();
            e.Handled = true;
            return;
        }

        // F5 sits above the text-focus check, so it refreshes even while the user is typing.
        if (e.Key == Key.F5)
        {
            await vm.RefreshAsync();
            e.Handled = true;
            return;
        }

        // From here on, keys such as Ctrl+C, Delete and Space go to the focused text box instead
        // of acting on folders or images.
        if (IsTextInputFocused())
            return;

        // Either the tracked zone or real focus selects the folder branch. Keys it doesn't match,
        // such as Ctrl+A or Enter, fall through to the image shortcuts below.
        if (GetEffectiveKeyboardZone() == KeyboardZone.FolderTree || IsFolderTreeFocused())
        {
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
            {
                await CopySelectedFolderToClipboardAsync(cut: false);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.X)
            {
                await CopySelectedFolderToClipboardAsync(cut: true);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.V)
            {
                // The paste target is the context folder's path, or null when there is no such
                // node.
                await PasteClipboardEntriesIntoFolderAsync(GetFolderContextNode()?.FullPath);
                e.Handled = true;
                return;
            }

            // Shift+Delete deletes permanently and plain Delete does not; exact modifier checks
            // keep the two apart.
            if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Delete)
            {
                await DeleteFolderAsync(permanent: true);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete)
            {
                await DeleteFolderAsync(permanent: false);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.F2)
            {
                await RenameFolderAsync();
                e.Handled = true;
                return;
            }
        }

        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.A)
        {
            vm.SelectAllVisibleImages();
            e.Handled = true;
            return;
        }

        // Exact equality stops Ctrl+Shift+A from matching the Ctrl+A check above.
        if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.A)
        {
            vm.UnselectAllImages();
            e.Handled = true;
            return;
        }

        // Ctrl+Enter acts only in search mode with a selected image; otherwise it is left
        // unhandled, since plain Enter requires no modifiers.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Enter && vm.IsSearchMode && vm.SelectedImage is not null)
        {
            await RevealSelectedInFolderAsync();
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter && vm.SelectedImage is not null)
        {
            await OpenImagePreviewAsync(vm);
            e.Handled = true;
            return;
        }

        // Without a selected image, Space is not marked handled, so its default handling still
        // runs.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Space)
        {
            var selectedAlbumImage = vm.SelectedImage;
            if (selectedAlbumImage is not null)
            {
                vm.ToggleImageSelection(selectedAlbumImage);
                e.Handled = true;
                return;
            }
        }

        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
        {
            await CopySelectedImagesToClipboardAsync(cut: false);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.X)
        {
            await CopySelectedImagesToClipboardAsync(cut: true);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.V)
        {
            // In the image area, pasting targets the folder currently shown rather than the tree's
            // context node.
            await PasteClipboardEntriesIntoFolderAsync(vm.CurrentFolderPath);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Delete)
        {
            await DeleteSelectedImagesAsync(permanent: true);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete)
        {
            await DeleteSelectedImagesAsync(permanent: false);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.F2)
        {
            await RenameSelectedImageAsync();
            e.Handled = true;
        }
    }
}
