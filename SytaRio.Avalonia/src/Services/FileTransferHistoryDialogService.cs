/*
 * Shows the transfer-history dialog on the UI thread over the main window and returns the chosen
 * action.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Services;

public sealed class FileTransferHistoryDialogService : IFileTransferHistoryDecisionService
{
    public async Task<FileTransferHistoryAction> DecideAsync(FileTransferHistoryRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetOwnerWindow();
            if (owner is null)
            {
                // Without a main window the dialog is never shown and Skip is returned, while
                // closing the dialog without a choice yields Cancel.
                return FileTransferHistoryAction.Skip;
            }

            var dialog = new FileTransferHistoryDialog(request);
            return (await dialog.ShowDialog<FileTransferHistoryAction?>(owner)) ?? FileTransferHistoryAction.Cancel;
        });
    }

    /// <summary>
    /// Unlike the other dialog services, this checks only MainWindow, not the active window.
    /// </summary>
    private static global::Avalonia.Controls.Window? GetOwnerWindow()
    {
        return global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
    }
}
