/*
 * Dialog for an expired trial whose title bar drags the window and whose OK button closes it. The
 * update button closes the dialog, then asks the desktop app's main window to run an interactive
 * update check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SytaRio.App.Avalonia.Views;

public partial class TrialExpiredWindow : Window
{
    public TrialExpiredWindow()
    {
        InitializeComponent();

        // 自动更新仅在 Windows 平台可用。
        CheckUpdatesButton.IsVisible = OperatingSystem.IsWindows();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the move, so other buttons do nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void CheckUpdatesButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();

        // If the app has no desktop lifetime or its main window isn't a MainWindow, the click only
        // closes this dialog.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime appLifetime
            && appLifetime.MainWindow is MainWindow mainWindow)
        {
            await mainWindow.CheckForUpdatesInteractiveAsync();
        }
    }
}
