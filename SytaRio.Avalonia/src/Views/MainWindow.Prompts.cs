/*
 * Builds a one-line text prompt in code and uses it to create a named folder, then refreshes that
 * parent in the tree. A second prompt asks whether to open the release manager. Each dialog is
 * awaited modally over the main window, and every failure is reported through ReportPendingOrError
 * rather than thrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;

namespace SytaRio.App.Avalonia.Views;

/// <summary>The main window's small text prompt and the new-folder command built on it.</summary>
public partial class MainWindow
{
    /// <summary>Asks for one line of text; null when the dialog is cancelled or closed.</summary>
    private async Task<string?> PromptForTextAsync(string title, string label, string initialText)
    {
        // Stays null unless OK is pressed, so Cancel, the title bar's close button and Escape all
        // give null.
        string? result = null;
        var input = new TextBox { Text = initialText };
        // Declared before the window so the button lambdas can capture it; it is assigned only
        // after the object initializer has finished building the window.
        Window? dialog = null;
        var window = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = label },
                    input,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            CreateDialogButton(Localizer.Tr("Common_Cancel"), () => dialog?.Close(), isCancel: true),
                            CreateDialogButton(Localizer.Tr("Common_OK"), () =>
                            {
                                // The text is read when OK is clicked, not when the prompt is
                                // built, so it holds what the user typed.
                                result = input.Text;
                                dialog?.Close();
                            }, isPrimary: true),
                        }
                    }
                }
            }
        };
        dialog = window;
        // Focus and select-all wait until the window has opened, so typing replaces the default
        // text at once.
        window.Opened += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        await window.ShowDialog(this);
        return result;
    }

    /// <summary>Asks for a name and creates that folder inside the given one.</summary>
    private async Task CreateFolderInPathAsync(string? parentFolder)
    {
        // A missing or deleted parent folder is reported before any prompt appears.
        if (string.IsNullOrWhiteSpace(parentFolder) || !Directory.Exists(parentFolder))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoTargetFolder"));
            return;
        }

        if (await PromptForTextAsync(
                Localizer.Tr("MainWindow_Dialog_NewFolder_Title"),
                Localizer.Tr("MainWindow_Dialog_NewFolder_Label"),
                Localizer.Tr("MainWindow_Dialog_NewFolder_DefaultName")) is not { } name)
            return;

        // Leading and trailing spaces are dropped first, so " New " is checked and created as
        // "New".
        name = name.Trim();
        if (!IsSafeFileName(name))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FolderNameInvalidChars"));
            return;
        }

        var path = Path.Combine(parentFolder, name);
        // Directory.CreateDirectory succeeds silently on a folder that already exists and throws
        // on a file of the same name, so both cases are caught here to give the user one clear
        // message.
        if (Directory.Exists(path) || File.Exists(path))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FolderExists"));
            return;
        }

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_CreateFolderFailedFormat", ex.Message));
            return;
        }

        // Only the parent folder's nodes are reloaded, so the new folder appears without
        // rebuilding the whole tree.
        if (DataContext is MainWindowViewModel viewModel)
            await viewModel.RefreshFolderNodesAsync([parentFolder]);
    }

    /// <summary>
    /// Asked once per window while no release tier is chosen; releases are set up in the release
    /// manager, which opens on confirmation.
    /// </summary>
    private async Task PromptForReleaseTierAsync()
    {
        if (await ConfirmAsync(
                Localizer.Tr("MainWindow_ReleaseTier_Title"),
                Localizer.Tr("MainWindow_ReleaseTier_Message"),
                Localizer.Tr("MainWindow_ReleaseTier_Open")))
        {
            // Runs the same handler as the Releases menu item, passing fresh event arguments
            // because no real click took place.
            ReleaseManagerMenuItem_Click(this, new global::Avalonia.Interactivity.RoutedEventArgs());
        }
    }
}
