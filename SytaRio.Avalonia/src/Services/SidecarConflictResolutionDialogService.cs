/*
 * Shows the sidecar conflict dialog on the UI thread over the active, main or first open window
 * and passes its answer back to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Services;

public sealed class SidecarConflictResolutionDialogService : ISidecarConflictResolutionService
{
    public async Task<SidecarConflictAnswer> AskAsync(
        SidecarConflictRequest request,
        CancellationToken ct = default)
    {
        // The token is only checked before dispatching to the UI thread.
        ct.ThrowIfCancellationRequested();
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetOwnerWindow();
            // The cast gives both branches of the lambda the same nullable type; with no owner
            // window, null reaches the caller instead of an answer.
            if (owner is null) return (SidecarConflictAnswer?)null;
            var dialog = new SidecarConflictDialog(request);
            return await dialog.ShowDialog<SidecarConflictAnswer?>(owner);
        });
    }

    private static Window GetOwnerWindow()
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime d)
            return null;
        return d.Windows.FirstOrDefault(w => w.IsActive)
            ?? d.MainWindow
            ?? d.Windows.FirstOrDefault();
    }
}
