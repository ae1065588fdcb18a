/*
 * Implements the main window's file commands: renaming and deleting selected images or the context
 * folder, copying or cutting them to the clipboard, and pasting or dropping entries into a folder
 * or the image grid. Each command reads its targets from the MainWindowViewModel or
 * GetFolderContextNode and checks the input. Steps that change originals go through
 * OriginalsChangeNotice, and the disk work runs while the view model's folder watcher is
 * suppressed. Folder commands call PrepareForFolderMutation and CloseCatalogIfHoldingFolderAsync
 * before the folder transfer service touches the disk. Clipboard and drag sources share
 * CreateTransferDataAsync, paste and drop both end in TransferPayloadIntoFolderAsync, and every
 * outcome is reported through ReportPendingOrError.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Main application window for the Avalonia image catalog.
/// </summary>
public partial class MainWindow : Window
{
    private async Task RenameSelectedImageAsync()
    {
        // Without the main view model there is no selection to work on, so the command ends
        // without a message.
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        IReadOnlyList<ImageFileItem> selected = viewModel.GetSelectedImages();
        // Renaming needs exactly one image. Zero or several selected images give an error instead
        // of acting on the first one.
        if (selected.Count != 1)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectOneImageRename"));
            return;
        }

        ImageFileItem image = selected[0];
        // The prompt is seeded with the current file name. A null or whitespace answer, such as a
        // cancelled dialog, ends the command silently.
        string? newName = await PromptForTextAsync("Rename image", "File name", image.FileName);
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        // A name that fails IsSafeFileName is rejected before any extension handling.
        if (!IsSafeFileName(newName))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FileNameInvalidChars"));
            return;
        }

        // Extension rule, for an image named "IMG_1.jpg": "beach" becomes "beach.jpg", "beach.JPG"
        // is accepted because the comparison ignores case, and "beach.png" is rejected with ".jpg"
        // in the message. If the original has no extension, any new extension is rejected.
        string originalExtension = Path.GetExtension(image.FileName);
        string newExtension = Path.GetExtension(newName);
        if (string.IsNullOrEmpty(newExtension) && !string.IsNullOrEmpty(originalExtension))
        {
            newName += originalExtension;
        }
        else if (!string.Equals(newExtension, originalExtension, StringComparison.OrdinalIgnoreCase))
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_RenameKeepExtension", originalExtension));
            return;
        }

        // The comparison is ordinal, so a change of case only, such as "beach.jpg" to "Beach.jpg",
        // still goes on to rename. An identical name returns before any dialog appears.
        if (string.Equals(newName, image.FileName, StringComparison.Ordinal))
        {
            return;
        }

        // The acknowledgement is asked for only after all name checks pass, so a rejected name
        // never shows it. Declining ends the command without a message.
        if (!await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        using IDisposable watcherSuppression = viewModel.BeginFolderWatcherSuppression();

        // The watcher suppression declared above is disposed only when the method exits, so it
        // covers the rename, the in-place update and every error path.
        try
        {
            // GetRequiredService throws when the service is not registered, and the catch below
            // reports that. The null branch only covers App.Services itself being null.
            IFileTransferService? transferService = App.Services?.GetRequiredService<IFileTransferService>();
            FileRenameResult? renameResult = transferService is null
                ? null
                : await transferService.RenameAsync(image.FilePath, newName);
            // A null result and a blank RenamedPath are both treated as a failed rename.
            string? renamedPath = renameResult?.RenamedPath;
            if (renameResult is null || string.IsNullOrWhiteSpace(renamedPath))
            {
                ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_CannotRenameImage"));
                return;
            }

            // The grid rebuild happens in RenameImageInPlace's synchronous tail; the restore
            // inside it lands too early and the grid's own relayout resets the offset to 0.
            // Re-anchor once the rebuild has settled.
            double preservedOffsetY = MainScrollViewer.Offset.Y;
            // The grid item is updated in place with the path the service returned, which is not
            // necessarily the typed name.
            viewModel.RenameImageInPlace(image, renamedPath);

            // An offset of 0.5 or less counts as already at the top, so no restore is scheduled.
            if (preservedOffsetY > 0.5)
            {
                RestoreGridScrollOffset(preservedOffsetY, pinToBottom: false);
            }

            // The number of sidecar paths that need attention is passed to WithSidecarWarning
            // together with the success text.
            ReportPendingOrError(WithSidecarWarning(
                Localizer.TrFormat("MainWindowCb_Err_RenamedFormat", Path.GetFileName(renamedPath)),
                renameResult.SidecarPathsNeedingAttention.Count));
        }
        catch (Exception ex)
        {
            // Any exception from the service or the view model becomes a status message instead of
            // escaping the async command.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_RenameImageFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// A recycle-bin delete is the default. When permanent is true, or when the deletion service
    /// reports that it cannot recycle these files, the delete is permanent instead.
    /// </summary>
    private async Task DeleteSelectedImagesAsync(bool permanent = false)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        IReadOnlyList<ImageFileItem> selected = viewModel.GetSelectedImages();
        if (selected.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoImagesSelected"));
            return;
        }

        // GetService returns null for an unregistered service, and that case is reported rather
        // than thrown.
        IFileDeletionService? deletionService = App.Services?.GetService<IFileDeletionService>();
        if (deletionService is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_DeleteServiceUnavailable"));
            return;
        }

        List<string> filePaths = selected.Select(static image => image.FilePath).ToList();
        // Outcomes: permanent=true gives a permanent delete. permanent=false with CanRecycle true
        // gives a recycle delete. permanent=false with CanRecycle false falls back to a permanent
        // delete and sets recycleUnavailable.
        bool recycleUnavailable = !permanent && !deletionService.CanRecycle(filePaths);
        bool deletePermanently = permanent || recycleUnavailable;

        // Only permanent deletes need the originals acknowledgement. Recycle-bin deletes skip it.
        if (deletePermanently && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        // Four dialog texts exist: one or many images, each as a recycle or a permanent delete.
        // One image shows its file name, and many images show the count.
        string message = selected.Count == 1
            ? Localizer.TrFormat(
                deletePermanently ? "MainWindow_Dialog_DeleteImagePermanent_ConfirmFormat" : "MainWindow_Dialog_DeleteImage_ConfirmFormat",
                selected[0].FileName)
            : Localizer.TrFormat(
                deletePermanently ? "MainWindow_Dialog_DeleteImagesPermanent_ConfirmFormat" : "MainWindow_Dialog_DeleteImages_ConfirmFormat",
                selected.Count);

        // The note after a blank line appears only in the fallback case, so the dialog explains
        // why it became permanent.
        if (recycleUnavailable)
        {
            message += Environment.NewLine + Environment.NewLine
                + Localizer.Tr("MainWindow_Dialog_DeleteNoRecycleBin_Note");
        }

        if (!await ConfirmAsync(
            Localizer.Tr(deletePermanently ? "MainWindow_Dialog_DeleteImagesPermanent_Title" : "MainWindow_Dialog_DeleteImages_Title"),
            message,
            Localizer.Tr("Common_Delete")))
        {
            return;
        }

        FileDeletionResult result;
        // The watcher stays suppressed until the view model has dropped the deleted items. Only
        // DeletedPaths, compared case-insensitively, are removed, so after a partial failure the
        // successfully deleted images still leave the grid.
        using (viewModel.BeginFolderWatcherSuppression())
        {
            result = await deletionService.DeleteFilesAsync(filePaths, deletePermanently);
            await viewModel.RemoveDeletedFilesAsync(result.DeletedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        // When any path failed, only the first failed file and FirstError are shown, and the
        // success message is skipped even if other files were deleted.
        if (result.FailedPaths.Count > 0)
        {
            ReportPendingOrError(Localizer.TrFormat(
                "MainWindowCb_Err_DeleteImageFailedFormat",
                Path.GetFileName(result.FailedPaths[0]),
                result.FirstError ?? string.Empty));
            return;
        }

        IReadOnlyList<string> deletedPaths = result.DeletedPaths;
        // One deleted path shows its file name. Any other count, including zero, uses the count
        // message.
        ReportPendingOrError(deletedPaths.Count == 1
            ? Localizer.TrFormat("MainWindow_Status_DeletedSingleFile_Format", Path.GetFileName(deletedPaths.First()))
            : Localizer.TrFormat("MainWindow_Status_DeletedMultipleFiles_Format", deletedPaths.Count));
    }

    /// <summary>
    /// Closes the catalog service when the open folder is the mutated folder or lies below it.
    /// Trailing separators are trimmed on both sides, so "/p/A/" and "/p/A" match. With "/p/A"
    /// mutated, the current folder "/p/A/x" matches the prefix "/p/A/", but "/p/AB" does not.
    /// </summary>
    private static async Task CloseCatalogIfHoldingFolderAsync(MainWindowViewModel viewModel, string mutatedFolder)
    {
        // A blank mutated path, or no current folder (checked below), leaves the catalog open.
        if (string.IsNullOrWhiteSpace(mutatedFolder))
        {
            return;
        }

        string trimmedFolder = mutatedFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? current = viewModel.CurrentFolderPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(current)
            || (!string.Equals(current, trimmedFolder, PathStringComparison)
                && !current.StartsWith(trimmedFolder + Path.DirectorySeparatorChar, PathStringComparison)))
        {
            return;
        }

        ICatalogService? catalog = App.Services?.GetService<ICatalogService>();
        if (catalog is not null)
        {
            // The close is awaited, so the caller's disk change starts only after it completes. If
            // no catalog service is registered, this step is skipped.
            await catalog.CloseAndDrainAsync();
        }
    }

    private async Task RenameFolderAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The context node must still exist on disk. A stale or missing node is reported as
        // needing a folder selection.
        FolderNode? node = GetFolderContextNode();
        if (node is null || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderRename"));
            return;
        }

        string oldPath = node.FullPath;
        // The property pattern rejects a null answer (a cancelled prompt), and the next check
        // rejects a blank name.
        if (await PromptForTextAsync("Rename folder", "Folder name", node.Name) is not { } newName)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        if (!IsSafeFileName(newName))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FolderNameInvalidChars"));
            return;
        }

        // Unlike the image rename, this comparison ignores case, so a change of case only on a
        // folder name does nothing.
        if (string.Equals(newName, node.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        using IDisposable watcherSuppression = viewModel.BeginFolderWatcherSuppression();

        try
        {
            // Preparing the view model and closing the catalog run inside the try and before the
            // disk rename, so their exceptions are reported as rename failures.
            viewModel.PrepareForFolderMutation(oldPath);
            await CloseCatalogIfHoldingFolderAsync(viewModel, oldPath);

            // GetRequiredService throws when the service is not registered, and the catch reports
            // that.
            IFolderTransferService? transferService = App.Services?.GetRequiredService<IFolderTransferService>();
            string? renamedPath = transferService is null
                ? null
                : await transferService.RenameAsync(oldPath, newName);
            if (string.IsNullOrWhiteSpace(renamedPath))
            {
                ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_CannotRenameFolder"));
                return;
            }

            // The open folder is remapped onto the new path. With old "/p/A/" (trimmed to "/p/A")
            // and renamed "/p/B": "/p/A" becomes "/p/B", "/p/A/x" becomes "/p/B/x", and "/p/C" is
            // unchanged.
            string trimmedOld = oldPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string? originalCurrent = viewModel.CurrentFolderPath;
            string? currentTarget = originalCurrent;

            if (!string.IsNullOrWhiteSpace(currentTarget))
            {
                if (string.Equals(currentTarget, trimmedOld, PathStringComparison))
                {
                    currentTarget = renamedPath;
                }
                else if (currentTarget.StartsWith(trimmedOld + Path.DirectorySeparatorChar, PathStringComparison))
                {
                    currentTarget = renamedPath + currentTarget[trimmedOld.Length..];
                }
            }

            // A node that sits directly in FolderTree is a root, so the whole tree reloads.
            // Otherwise only the old path's parent is refreshed, and a path with no parent skips
            // that refresh.
            bool renamedRoot = viewModel.FolderTree.Contains(node);
            if (renamedRoot)
            {
                await viewModel.ReloadFolderTreeAsync();
            }
            else
            {
                string? parent = Path.GetDirectoryName(trimmedOld);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    await viewModel.RefreshFolderNodesAsync([parent]);
                }
            }

            // LoadFolderAsync is a no-op when already on that path; after a rename we must always
            // reload so the grid leaves the dead pre-rename path (otherwise RefreshAsync scans
            // a folder that no longer exists and the catalog empties).
            if (!string.Equals(currentTarget, originalCurrent, PathStringComparison) || renamedRoot)
            {
                // A blank current folder makes the reload fall back to the renamed folder itself.
                await viewModel.LoadFolderAsync(string.IsNullOrWhiteSpace(currentTarget) ? renamedPath : currentTarget);
            }

            // The message shows the last segment of the path the service returned.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_RenamedFolderFormat", Path.GetFileName(renamedPath)));
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the tree and grid reloads, end up in this
            // message.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_RenameFolderFailedFormat", ex.Message));
        }
    }

    private async Task DeleteFolderAsync(bool permanent = false)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        FolderNode? node = GetFolderContextNode();
        if (node is null || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderDelete"));
            return;
        }

        // If the deletion service is not registered, the recycle probe is skipped.
        // recycleUnavailable stays false and the request stays non-permanent.
        IFileDeletionService? recycleProbe = App.Services?.GetService<IFileDeletionService>();
        bool recycleUnavailable = !permanent
            && recycleProbe is not null
            && !recycleProbe.CanRecycle([node.FullPath]);
        bool deletePermanently = permanent || recycleUnavailable;

        if (deletePermanently && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        // Unlike image deletion, this dialog gets no extra note when it falls back to a permanent
        // delete.
        if (!await ConfirmAsync(
            Localizer.Tr(deletePermanently ? "MainWindow_Dialog_DeleteFolderPermanent_Title" : "MainWindow_Dialog_DeleteFolder_Title"),
            Localizer.TrFormat(deletePermanently ? "MainWindow_Dialog_DeleteFolderPermanent_ConfirmFormat" : "MainWindow_Dialog_DeleteFolder_ConfirmFormat", node.Name),
            Localizer.Tr("Common_Delete")))
        {
            return;
        }

        using IDisposable watcherSuppression = viewModel.BeginFolderWatcherSuppression();

        try
        {
            // The parent path and the root flag are taken before the delete and before any tree
            // reload changes FolderTree.
            string? parent = Directory.GetParent(node.FullPath)?.FullName;
            bool wasRoot = viewModel.FolderTree.Contains(node);
            viewModel.PrepareForFolderMutation(node.FullPath);
            await CloseCatalogIfHoldingFolderAsync(viewModel, node.FullPath);

            IFolderTransferService? transferService = App.Services?.GetRequiredService<IFolderTransferService>();
            // The folder is passed as a one-element list together with the resolved permanent
            // flag.
            await transferService!.DeleteAsync([node.FullPath], deletePermanently);

            if (wasRoot)
            {
                await viewModel.ReloadFolderTreeAsync();
            }
            else if (!string.IsNullOrWhiteSpace(parent))
            {
                await viewModel.RefreshFolderNodesAsync([parent]);
            }

            // After a delete the grid always moves to the surviving parent, even if the open
            // folder was elsewhere. Without a parent it refreshes the current view.
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                await viewModel.LoadFolderAsync(parent);
            }
            else
            {
                await viewModel.RefreshAsync();
            }

            // node.Name is still available after the directory is gone, so the message names the
            // deleted folder.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_DeletedFolderFormat", node.Name));
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_DeleteFolderFailedFormat", ex.Message));
        }
    }

    private async Task CopySelectedImagesToClipboardAsync(bool cut)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The selection is copied into an array on the calling thread, so the background lambda
        // does not touch the view model.
        var selectedPaths = viewModel.GetSelectedImages().Select(static image => image.FilePath).ToArray();
        // On a background thread, missing files are dropped and duplicate paths are removed
        // case-insensitively. If nothing remains, the message says that no images are selected.
        List<string> paths = await Task.Run(() => selectedPaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        if (paths.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoImagesSelected"));
            return;
        }

        await SetClipboardEntriesAsync(paths, cut);
        ReportPendingOrError(cut ? $"{paths.Count} image(s) cut to clipboard." : $"{paths.Count} image(s) copied to clipboard.");
    }

    /// <summary>
    /// The clipboard gets a one-element list holding the context folder, provided it still exists
    /// on disk.
    /// </summary>
    private async Task CopySelectedFolderToClipboardAsync(bool cut)
    {
        FolderNode? node = GetFolderContextNode();
        if (node is null || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderFirst"));
            return;
        }

        await SetClipboardEntriesAsync(new[] { node.FullPath }, cut);
        ReportPendingOrError(cut ? "Folder cut to clipboard." : "Folder copied to clipboard.");
    }

    /// <summary>
    /// Puts the built transfer data on the top-level clipboard. Here move marks a cut, and the
    /// Windows drop-effect marker is added afterwards.
    /// </summary>
    private async Task SetClipboardEntriesAsync(IReadOnlyList<string> paths, bool move)
    {
        IClipboard? clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_ClipboardUnavailable"));
            return;
        }

        // forClipboard: true lets CreateTransferDataAsync add the Linux file-manager payload,
        // which drag sources do not get.
        DataTransfer transfer = await CreateTransferDataAsync(paths, move, forClipboard: true);
        await clipboard.SetDataAsync(transfer);
        // The data is flushed before the Windows marker is appended, so the marker is added to
        // data already on the clipboard.
        await clipboard.FlushAsync();

        // Windows has no portable "move (cut)" flavour on the desktop clipboard; paste
        // consumers there treat the file list as a copy unless the drop-effect marker says
        // otherwise. Append it so Ctrl+X works with Windows Explorer too.
        if (OperatingSystem.IsWindows())
        {
            // 2 and 1 are the Windows DROPEFFECT_MOVE and DROPEFFECT_COPY values. The Try call's
            // result is not checked.
            WindowsClipboardInterop.TryAppendPreferredDropEffect(move ? 2u : 1u);
        }
    }

    /// <summary>
    /// Builds a DataTransfer whose first item carries the app-specific formats, followed by one
    /// file item for each path the storage provider can resolve. Source and transferGrant are added
    /// only when supplied.
    /// </summary>
    private async Task<DataTransfer> CreateTransferDataAsync(
        IReadOnlyList<string> paths,
        bool move,
        string? source = null,
        bool forClipboard = false,
        EngineTransferGrant? transferGrant = null)
    {
        DataTransfer transfer = new();

        DataTransferItem internalItem = new();

        // The path list travels as JSON so that another SytaRio window can read the exact list
        // back, not the storage items the platform rebuilds.
        internalItem.Set(SytaRioPathListFormat, System.Text.Json.JsonSerializer.Serialize(paths));

        // The drop effect is stored as the text "move" or "copy" next to the path list.
        internalItem.Set(SytaRioDropEffectFormat, move ? "move" : "copy");

        // Each transfer carries transferOriginId, so a reader can compare where the data came
        // from.
        internalItem.Set(SytaRioOriginFormat, transferOriginId);

        // The grant travels as JSON and only when supplied, so readers must allow this format to
        // be absent.
        if (transferGrant is not null)
        {
            internalItem.Set(
                SytaRioTransferGrantFormat,
                System.Text.Json.JsonSerializer.Serialize(transferGrant));
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            internalItem.Set(SytaRioSourceFormat, source);
        }

        // GTK file managers paste over the x-special/gnome-copied-files payload,
        // which fixes the paste direction (cut = move) instead of defaulting to copy.
        if (forClipboard && OperatingSystem.IsLinux())
        {
            try
            {
                string operation = move ? "cut" : "copy";
                string uriList = string.Join("\n", paths.Select(static p => new Uri(p).AbsoluteUri));
                DataFormat<byte[]> gnomeFormat = DataFormat.CreateBytesApplicationFormat("x-special/gnome-copied-files");
                internalItem.Set(gnomeFormat, System.Text.Encoding.UTF8.GetBytes($"{operation}\n{uriList}"));
            }
            catch
            {
                // Optional nicety; plain file-list paste still works.
            }
        }

        transfer.Add(internalItem);

        // Without a storage provider, only the internal item with the app formats is returned.
        IStorageProvider? storageProvider = GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
        {
            return transfer;
        }

        // Paths that are neither an existing file nor an existing directory, or that the provider
        // cannot resolve, are skipped. So there can be fewer file items than paths.
        async Task<List<IStorageItem>> ResolveStorageItemsAsync()
        {
            List<IStorageItem> resolved = [];
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    var file = await storageProvider.TryGetFileFromPathAsync(new Uri(path));
                    if (file is not null)
                    {
                        resolved.Add(file);
                    }
                }
                else if (Directory.Exists(path))
                {
                    var folder = await storageProvider.TryGetFolderFromPathAsync(new Uri(path));
                    if (folder is not null)
                    {
                        resolved.Add(folder);
                    }
                }
            }

            return resolved;
        }

        // Windows resolving thousands of synchronous storage items (HGLOBAL file lists)
        // pinned the import phase for seconds; the work has no UI affinity.
        List<IStorageItem> items = OperatingSystem.IsWindows()
            ? await Task.Run(() => ResolveStorageItemsAsync())
            : await ResolveStorageItemsAsync();
        foreach (var item in items)
        {
            // Storage items are added after the internal item, so the app-format item is always
            // the first entry.
            transfer.Add(DataTransferItem.CreateFile(item));
        }

        return transfer;
    }

    private async Task PasteClipboardEntriesIntoFolderAsync(string targetFolder)
    {
        // The target must exist before the clipboard is read.
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoTargetFolder"));
            return;
        }

        IClipboard? clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_ClipboardUnavailable"));
            return;
        }

        using IAsyncDataTransfer? data = await clipboard.TryGetDataAsync();
        if (data is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_ClipboardNoFiles"));
            return;
        }

        // The clipboard data is disposed at method exit, so it stays readable until the transfer
        // below has finished.
        TransferPayload payload = await ReadTransferPayloadAsync(data, false);
        await TransferPayloadIntoFolderAsync(payload, targetFolder);
    }

    private async Task<IReadOnlyList<string>> DropEntriesIntoFolderAsync(DragEventArgs e, string targetFolder)
    {
        // The Move flag read from the drag data is replaced with ResolveTransferIsMove, which uses
        // the paths, the target folder and the held modifier keys.
        TransferPayload rawPayload = ReadDragPayload(e.DataTransfer, true);
        TransferPayload payload = rawPayload with
        {
            Move = ResolveTransferIsMove(rawPayload.Paths, targetFolder, e.KeyModifiers)
        };

        // The drag effect is set and the event marked handled before the transfer is awaited. The
        // transferred target paths are returned to the caller.
        e.DragEffects = payload.Move ? DragDropEffects.Move : DragDropEffects.Copy;
        e.Handled = true;
        return await TransferPayloadIntoFolderAsync(payload, targetFolder);
    }

    /// <summary>
    /// Shows the insert indicator at the nearest card while external files are dragged
    /// over the grid of the current folder.
    /// </summary>
    private bool TryShowExternalInsertFeedback(
        DragEventArgs e,
        TransferPayload payload,
        string currentFolder)
    {
        // Feedback is refused in search mode, for an empty payload, when no payload path is an
        // existing file (folders only), for a missing current folder, when the transfer is not
        // allowed, or when there is no nearest card. DragEffects is left unchanged in those cases.
        if (DataContext is not MainWindowViewModel viewModel
            || viewModel.IsSearchMode
            || payload.Paths.Count == 0
            || !payload.Paths.Any(File.Exists)
            || string.IsNullOrWhiteSpace(currentFolder)
            || !Directory.Exists(currentFolder)
            || !CanTransferEntriesIntoFolder(payload.Paths, currentFolder)
            || !TryResolveNearestCardInsert(e, out var nearest, out bool insertAfter)
            || nearest is null)
        {
            return false;
        }

        // Any folder drop highlight is cleared before the insert indicator is shown, so only one
        // target cue is visible.
        ClearDropTargetState();
        SetPreviewInsertIndicator(nearest, insertAfter);
        e.DragEffects = ResolveTransferIsMove(payload.Paths, currentFolder, e.KeyModifiers)
            ? DragDropEffects.Move
            : DragDropEffects.Copy;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Resolves an external drop into an exact, ordered placement. The anchor is captured
    /// before the transfer so success and the post-move reorder use one stable target.
    /// </summary>
    private async Task DropExternalEntriesIntoGridAsync(
        DragEventArgs e,
        MainWindowViewModel viewModel)
    {
        // In search mode, or with no card near the pointer, the files are still transferred, but
        // no reorder follows.
        string? anchorPath = null;
        bool insertAfter = false;
        if (!viewModel.IsSearchMode
            && TryResolveNearestCardInsert(e, out ImageFileItem? nearest, out bool resolvedInsertAfter)
            && nearest is not null)
        {
            anchorPath = nearest.FilePath;
            insertAfter = resolvedInsertAfter;
        }

        // The indicator is cleared before the transfer is awaited, so it does not stay on screen
        // while the transfer runs.
        ClearPreviewInsertIndicator();
        IReadOnlyList<string> targets = await DropEntriesIntoFolderAsync(e, viewModel.CurrentFolderPath);
        if (anchorPath is null || targets.Count == 0)
        {
            return;
        }

        // Only targets that now appear in Images, matched with PathsEqual, take part in the
        // reorder. Folders and files not listed in the grid are left out.
        List<string> transferredTargets = targets
            .Where(path => viewModel.Images.Any(image => PathsEqual(image.FilePath, path)))
            .ToList();
        if (transferredTargets.Count == 0)
        {
            return;
        }

        // The anchor is looked up again by path in the current Images, not reused from before the
        // transfer, and may come back null.
        ImageFileItem? anchor = viewModel.Images
            .FirstOrDefault(image => PathsEqual(image.FilePath, anchorPath));
        double preservedOffsetY = MainScrollViewer.Offset.Y;
        viewModel.ApplyCustomOrder(transferredTargets, anchor, insertAfter);
        // The same 0.5 threshold as the image rename applies: an offset at or near the top is not
        // restored.
        if (preservedOffsetY > 0.5)
        {
            // The rebuild completes synchronously inside ApplyCustomOrder; the restore it
            // performs internally runs too early and the grid's own relayout resets the
            // offset to 0. Re-anchor once the rebuild has settled.
            RestoreGridScrollOffset(preservedOffsetY, pinToBottom: false);
        }
    }
}
