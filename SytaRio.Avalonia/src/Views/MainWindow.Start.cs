/*
 * Saves and restores the main window's bounds and maximized state through the navigation state
 * service, keeping the last normal bounds so a maximized window restores to where it was before.
 * It also offers application updates. When the user chooses Install, the installer is downloaded
 * and prepared and the window closes. Later, TryClaimPendingUpdate takes the update reservation
 * and LaunchPendingUpdateInstallerIfNeededAsync starts the installer once and releases the
 * reservation. The launch does nothing unless a claim has succeeded first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The main window's start and end: window layout kept between runs, the shutdown flags, and the
/// update offer whose installer is handed off once the window has closed.
/// </summary>
public partial class MainWindow
{
    private const string WindowLayoutKey = "main_window";

    /// <summary>
    /// Checked before the update download starts, so an update accepted during shutdown is dropped.
    /// </summary>
    private bool shutdownRunning;
    private bool shutdownFinished;
    private bool hasRestoredWindowLayout;
    private bool isApplyingWindowLayout;
    private bool hasLastNormalWindowBounds;
    private PixelPoint lastNormalWindowPosition;
    private Size lastNormalWindowSize;
    private bool isTitleBarDragging;
    private bool isAwaitingDragTransferCompletion;
    private bool closeAfterDragTransfer;
    private bool _isUpdateCheckInProgress;
    private DispatcherOperation? pendingMetadataLoad;

    /// <summary>A downloaded installer the user chose to run once the window has closed.</summary>
    private string? pendingUpdateInstallerPath;
    /// <summary>
    /// Used to start the installer only when no prepared launch action exists.
    /// </summary>
    private IApplicationUpdateService? pendingUpdateService;
    private Action? pendingUpdateLaunch;
    /// <summary>
    /// Held from a successful claim until the installer start has been attempted.
    /// </summary>
    private IDisposable? claimedUpdateReservation;

    private async Task PersistWindowLayoutAsync()
    {
        // Without the navigation service, no layout is saved and no error is raised.
        var navigation = App.Services?.GetService<INavigationStateService>();
        if (navigation is null)
            return;

        // Maximized windows keep the bounds they had before, so a restore lands where the user left
        // the normal window.
        var position = hasLastNormalWindowBounds ? lastNormalWindowPosition : Position;
        // ClientSize excludes the window frame, so the restore sets Width and Height to the same
        // inner size.
        var size = hasLastNormalWindowBounds ? lastNormalWindowSize : ClientSize;
        // If neither the window's screen nor a primary screen is found, the screen offsets are
        // saved as null.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        try
        {
            await navigation.SaveWindowLayoutAsync(WindowLayoutKey, new WindowLayoutState
            {
                IsOpen = true,
                Left = position.X,
                Top = position.Y,
                Width = size.Width,
                Height = size.Height,
                WindowState = WindowState == WindowState.Maximized ? "maximized" : "normal",
                ScreenLeft = screen?.Bounds.X,
                ScreenTop = screen?.Bounds.Y,
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, so closing the window is never blocked by it.
            Log.Warning(ex, "Could not save the main window layout.");
        }
    }

    private async Task RestoreWindowLayoutAsync()
    {
        var navigation = App.Services?.GetService<INavigationStateService>();
        if (navigation is null)
            return;

        WindowLayoutState? layout;
        try
        {
            layout = await navigation.GetWindowLayoutAsync(WindowLayoutKey).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed read leaves the window at its default size and position.
            Log.Warning(ex, "Could not read the main window layout.");
            return;
        }

        // A zero or negative size means no usable layout was saved, so the window keeps its
        // defaults.
        if (layout is null || layout.Width <= 0 || layout.Height <= 0)
            return;

        // The cast drops fractions, so a saved Left of 100.7 becomes 100.
        var position = new PixelPoint((int)layout.Left, (int)layout.Top);
        // A saved position that is on no screen now (a monitor was unplugged) keeps the size only.
        var onScreen = Screens.All.Any(screen => screen.WorkingArea.Contains(position));
        isApplyingWindowLayout = true;
        try
        {
            Width = layout.Width;
            Height = layout.Height;
            if (onScreen)
                Position = position;
            // When the saved spot is on no screen, the position the system gave the window becomes
            // the remembered normal position.
            lastNormalWindowPosition = onScreen ? position : Position;
            lastNormalWindowSize = new Size(layout.Width, layout.Height);
            hasLastNormalWindowBounds = true;
            // Maximizing comes after the normal bounds are set, so un-maximizing returns to the
            // saved size. Any value other than "maximized", in any letter case, leaves the window
            // normal.
            if (string.Equals(layout.WindowState, "maximized", StringComparison.OrdinalIgnoreCase))
                WindowState = WindowState.Maximized;
        }
        finally
        {
            isApplyingWindowLayout = false;
        }
    }

    private Task ShowUpdateInfoDialogAsync(string title, string message)
        => ShowChoiceDialogAsync(title, message, Localizer.Tr("Common_OK"), Localizer.Tr("Common_Close"));

    /// <summary>
    /// Offers a found update; on Install the installer is downloaded and verified now and handed
    /// off after the window (and, when it is the last one, the engine) has closed.
    /// </summary>
    private async Task ShowApplicationUpdateAvailableAsync(IApplicationUpdateService updateService, ApplicationUpdateInfo update)
    {
        // When no installer can be downloaded, the user is only told about the new version.
        if (!update.CanDownloadInstaller)
        {
            await ShowApplicationUpdateAvailableNotifyOnlyAsync(update).ConfigureAwait(true);
            return;
        }

        var choice = await ShowChoiceDialogAsync(
            Localizer.Tr("MainWindow_Dialog_UpdateAvailable_Title"),
            Localizer.TrFormat("MainWindow_Dialog_UpdateAvailable_MessageFormat", update.LatestVersion, update.CurrentVersion),
            Localizer.Tr("MainWindow_Dialog_UpdateAvailable_Install"),
            Localizer.Tr("MainWindow_Dialog_UpdateAvailable_Later")).ConfigureAwait(true);
        // Zero is the Install button; Later, closing the dialog, or a shutdown already running
        // ends the offer here.
        if (choice != 0 || shutdownRunning)
            return;

        try
        {
            // The pending fields are set only after both the download and the preparation succeed,
            // so a failure in either step leaves no installer waiting.
            var installerPath = await updateService.DownloadInstallerAsync(update).ConfigureAwait(true);
            pendingUpdateLaunch = await updateService.PrepareInstallerLaunchAsync(installerPath).ConfigureAwait(true);
            pendingUpdateInstallerPath = installerPath;
            pendingUpdateService = updateService;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UPDATE-UI] The update installer could not be prepared.");
            await ShowUpdateInfoDialogAsync(
                Localizer.Tr("MainWindow_Dialog_UpdateCheck_Title"),
                Localizer.TrFormat("MainWindow_Dialog_UpdateCheck_UnavailableFormat", ex.Message)).ConfigureAwait(true);
            return;
        }

        // The window closes now; the installer starts from the close path once the claim succeeds.
        Close();
    }

    private Task ShowApplicationUpdateAvailableNotifyOnlyAsync(ApplicationUpdateInfo update)
        => ShowUpdateInfoDialogAsync(
            Localizer.Tr("MainWindow_Dialog_UpdateAvailable_Title"),
            Localizer.TrFormat("MainWindow_Dialog_UpdateAvailable_NotifyFormat", update.LatestVersion, update.CurrentVersion));

    /// <summary>
    /// True when an installer is waiting and this process now holds the installation's update
    /// reservation, so no new desktop or engine starts while the installer runs.
    /// </summary>
    private bool TryClaimPendingUpdate()
    {
        if (pendingUpdateInstallerPath is null)
            return false;
        // Reuses a reservation taken on an earlier call instead of reserving again.
        claimedUpdateReservation ??= SingleInstanceGuard.TryReserveApplicationUpdate();
        if (claimedUpdateReservation is null)
        {
            Log.Warning("[UPDATE-UI] Another process holds the update reservation; the installer is not started.");
            // Clearing the path makes a later launch call do nothing.
            pendingUpdateInstallerPath = null;
            return false;
        }
        return true;
    }

    private async Task LaunchPendingUpdateInstallerIfNeededAsync()
    {
        var installerPath = pendingUpdateInstallerPath;
        if (installerPath is null || claimedUpdateReservation is null)
            return;
        // Cleared before the launch so the installer starts at most once, even if this method is
        // called again.
        pendingUpdateInstallerPath = null;
        try
        {
            // A prepared launch action is preferred; the service launch is the fallback.
            if (pendingUpdateLaunch is { } launch)
                launch();
            else if (pendingUpdateService is { } service)
                await service.LaunchInstallerAsync(installerPath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UPDATE-UI] The update installer could not be started.");
        }
        finally
        {
            // Released in finally, so a failed start frees the reservation just as a successful
            // one does.
            claimedUpdateReservation.Dispose();
            claimedUpdateReservation = null;
        }
    }
}
