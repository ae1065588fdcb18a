/*
 * Shows the safe-write prompt dialog on the UI thread over the active, main or first open window
 * and returns the dialog's nullable boolean result unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Services;

public sealed class SafeWritePromptDialogService : ISafeWritePromptService
{
    public async Task<bool?> AskAsync(SafeWritePromptRequest request, CancellationToken ct = default)
    {
        // Cancellation is checked once before dispatching; the open dialog ignores the token.
        ct.ThrowIfCancellationRequested();
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var owner = GetOwnerWindow();
            if (owner is null)
            {
                // A missing owner window gives the same null as a dialog closed with a null
                // result, so callers cannot tell the two apart.
                return null;
            }
            var dialog = new SafeWritePromptDialog(request);
            return await dialog.ShowDialog<bool?>(owner);
        });
    }

    private static Window GetOwnerWindow()
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }
        return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow ?? desktop.Windows.FirstOrDefault();
    }
}
