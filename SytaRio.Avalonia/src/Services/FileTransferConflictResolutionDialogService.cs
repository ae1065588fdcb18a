/*
 * Asks the user on the UI thread how to settle a file-transfer conflict and turns the dialog's
 * outcome into a resolution. The method finds an owner window, shows the conflict dialog, and for
 * a batch overwrite of originals also requires the originals-change notice to be acknowledged. A
 * missing window gives Skip and a missing answer gives Cancel, so the caller never receives null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Linq;

namespace SytaRio.App.Avalonia.Services;

public sealed class FileTransferConflictResolutionDialogService : IFileTransferConflictResolutionService
{
    public async Task<FileTransferConflictResolution> ResolveConflictAsync(FileTransferConflictRequest request, CancellationToken ct = default)
    {
        // The token is checked only here; once the dialog is open, cancelling has no effect.
        ct.ThrowIfCancellationRequested();
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetOwnerWindow();
            if (owner is null)
            {
                return new FileTransferConflictResolution { Action = FileTransferConflictAction.Skip };
            }

            var dialog = new FileTransferConflictDialog(request);
            var resolution = await dialog.ShowDialog<FileTransferConflictResolution>(owner);
            // A batch overwrite whose notice is not acknowledged is turned into Cancel.
            if (resolution?.Action == FileTransferConflictAction.BatchOverwriteOriginals &&
                await OriginalsChangeNotice.EnsureAcknowledgedAsync(owner) is false)
            {
                return new FileTransferConflictResolution { Action = FileTransferConflictAction.Cancel };
            }
            return resolution ?? new FileTransferConflictResolution { Action = FileTransferConflictAction.Cancel };
        });
    }

    private static Window GetOwnerWindow()
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }
        // Prefers the focused window, then the main window, then any open window.
        return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow ?? desktop.Windows.FirstOrDefault();
    }
}
