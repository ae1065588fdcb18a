/*
 * Asks the user whether to turn on background catalog maintenance, saves the answer under the user
 * data path, and then applies it on the current platform. The first-launch entry point skips the
 * prompt once any answer is saved; otherwise it shows this window as a modal dialog. Both buttons
 * lead to one apply routine, which saves the choice first and then either registers or unregisters
 * the macOS service or starts the Linux helper. A shared applying flag blocks repeat clicks and
 * closing while that work runs.
 */
using System.Diagnostics;
using System.IO;
using SytaRio.App.Avalonia.Bootstrap;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Small disclosure window built from normal Avalonia controls.
/// </summary>
public partial class CatalogMaintenanceConsentWindow : Window
{
    /// <summary>
    /// Stays true while ApplyAsync runs; ApplyAsync checks it to ignore repeat clicks, and
    /// OnClosing checks it to refuse closing.
    /// </summary>
    private bool applying;

    private static string? LinuxHelperPath =>
        Path.Combine(AppContext.BaseDirectory, "SytaRio.CatalogMaintenance");

    /// <summary>
    /// True on macOS when the registration reports itself available, or on Linux when the helper
    /// file sits in the application base directory.
    /// </summary>
    internal static bool IsAvailable =>
        MacCatalogMaintenanceRegistration.IsAvailable ||
        (OperatingSystem.IsLinux() && File.Exists(LinuxHelperPath));

    private readonly string userDataPath = new ApplicationStoragePathResolver().ResolvePaths().UserDataPath;

    public CatalogMaintenanceConsentWindow()
    {
        InitializeComponent();
        RefreshDeclineLabel();
    }

    internal static async Task OfferOnFirstLaunchAsync(Window owner)
    {
        // A saved answer of either yes or no stops the prompt from showing.
        if (CatalogMaintenanceConsent.Read(
                new ApplicationStoragePathResolver().ResolvePaths().UserDataPath) is not null)
            return;

        // Until the user answers, the macOS registration is turned off.
        if (OperatingSystem.IsMacOS())
            await MacCatalogMaintenanceRegistration.DisableAsync();

        if (owner.IsVisible)
            await new CatalogMaintenanceConsentWindow().ShowDialog(owner);
    }

    private async void Install_Click(object? sender, RoutedEventArgs e) =>
        await ApplyAsync(true);

    private async void Decline_Click(object? sender, RoutedEventArgs e) =>
        await ApplyAsync(false);

    private void LoginItems_Click(object? sender, RoutedEventArgs e) =>
        MacCatalogMaintenanceRegistration.OpenLoginItemsSettings();

    private async Task ApplyAsync(bool enabled)
    {
        if (applying) return;
        applying = true;
        InstallButton.IsEnabled = DeclineButton.IsEnabled = false;
        StatusText.IsVisible = LoginItemsButton.IsVisible = false;

        try
        {
            // The choice is saved before any platform work, so it is kept even if registering
            // later fails.
            await Task.Run(() => CatalogMaintenanceConsent.Save(userDataPath, enabled));
            if (OperatingSystem.IsMacOS())
            {
                MacCatalogMaintenanceStatus status = enabled
                    ? await MacCatalogMaintenanceRegistration.EnableAsync()
                    : await MacCatalogMaintenanceRegistration.DisableAsync();
                if (enabled && status == MacCatalogMaintenanceStatus.RequiresApproval)
                {
                    ShowStatus("CatalogMaintenance_RequiresApproval");
                    LoginItemsButton.IsVisible = true;
                    return;
                }
                // Enabling must end in Enabled and declining must end in NotRegistered; any other
                // status counts as a failure, and the window stays open with a message.
                if (status != (enabled ? MacCatalogMaintenanceStatus.Enabled : MacCatalogMaintenanceStatus.NotRegistered))
                {
                    ShowStatus(enabled ? "CatalogMaintenance_InstallFailed" : "CatalogMaintenance_DisableFailed");
                    return;
                }
            }
            else if (enabled)
            {
                using Process process = Process.Start(new ProcessStartInfo(LinuxHelperPath!,
                    "--catalog-maintenance")
                {
                    UseShellExecute = false
                }) ?? throw new IOException("The catalog maintenance process did not start.");
            }
            // The flag is cleared before Close because OnClosing cancels the close while the flag
            // is set.
            applying = false;
            Close();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not apply catalog maintenance consent.");
            ShowStatus(enabled ? "CatalogMaintenance_InstallFailed" : "CatalogMaintenance_DisableFailed");
        }
        finally
        {
            applying = false;
            // This also runs after a failure or an early return, so the buttons come back and the
            // user can retry.
            InstallButton.IsEnabled = DeclineButton.IsEnabled = true;
            RefreshDeclineLabel();
        }
    }

    /// <summary>
    /// Once a yes is saved, the decline button reads Disable instead; for example, after an install
    /// that saved true but then failed.
    /// </summary>
    private void RefreshDeclineLabel() =>
        DeclineButton.Content = Localizer.Tr(
            CatalogMaintenanceConsent.Read(userDataPath) is true
                ? "CatalogMaintenance_Disable"
                : "CatalogMaintenance_Decline");

    private void ShowStatus(string key)
    {
        StatusText.Text = Localizer.Tr(key);
        StatusText.IsVisible = true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // This keeps the window open until saving and registering have finished.
        if (applying) e.Cancel = true;
        base.OnClosing(e);
    }
}
