/*
 * Hosts the catalog storage view. The storage service goes to a view model that becomes the
 * DataContext, refreshes when the window opens and is disposed when it closes. Before moving a
 * catalog, the view model asks the window for confirmation through a callback, and the window
 * answers with a modal dialog. Closing is refused while the view model reports a write in
 * progress.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class CatalogStorageWindow : Window
{
    public CatalogStorageWindow()
    {
        InitializeComponent();
    }

    public CatalogStorageWindow(ICatalogStorageManagementService storage) : this()
    {
        // Wiring ConfirmMoveAsync into the view model keeps the confirmation dialog in the view
        // while the view model decides when to ask.
        var viewModel = new CatalogStorageWindowViewModel(storage) { ConfirmMoveAsync = ConfirmMoveAsync };
        DataContext = viewModel;
        Opened += async (_, _) => await viewModel.RefreshAsync();
        Closed += (_, _) => viewModel.Dispose();
    }

    private Task<bool> ConfirmMoveAsync(CatalogStorageEntry catalog, CatalogStoragePreference destination)
    {
        // IsCancel lets the Escape key trigger this button.
        var cancel = new Button { Content = Localizer.Tr("Common_Cancel"), IsCancel = true };
        var confirm = new Button { Content = Localizer.Tr("CatalogStorage_ConfirmMoveButton") };

        var dialog = new Window
        {
            Title = Localizer.Tr("CatalogStorage_ConfirmMoveTitle"),
            Width = 540,
            MinWidth = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Content = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(18),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = catalog.FolderPath, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, FontWeight = global::Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = Localizer.TrFormat(
                            "CatalogStorage_ConfirmMoveFormat",
                            CatalogStorageWindowViewModel.PlacementLabel(destination)),
                        TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, confirm }
                    }
                }
            }
        };

        // Each button closes the dialog with its own result. Closing it any other way yields
        // false, the default of bool, so only the confirm button approves the move.
        cancel.Click += (_, _) => dialog.Close(false);
        confirm.Click += (_, _) => dialog.Close(true);
        return dialog.ShowDialog<bool>(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Refusing to close while IsWriting stops the Closed handler from disposing the view model
        // mid-write. The close button goes through this same check.
        if (DataContext is CatalogStorageWindowViewModel vm && vm.IsWriting)
            e.Cancel = true;
        base.OnClosing(e);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
