/*
 * Measures a catalog folder's version store through the cleanup service on a background task, then
 * fills the count and size labels, the versioning check box and the undo-budget combo box. One
 * refresh runs when the window first opens. Toggling versioning and clearing each call a service
 * and then refresh again, and picking a budget tier writes it straight to the cleanup service.
 * _space holds the last measurement, which the clear confirmation reads, and _fullFileFolders
 * feeds the message shown after versioning is turned off. Two suppress flags keep programmatic
 * control writes away from the handlers, and every service call receives the token that closing
 * the window cancels.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Lets the user see and free the per-file version history kept under one catalog folder.
/// Measures the folder's version store off the UI thread, shows the space and version count, and clears
/// it on confirmation.
/// </summary>
public partial class CatalogVersionsWindow : Window
{
    /// <summary>Tier slider positions for one-click undo history, in bytes.</summary>
    private static readonly long[] UndoBudgets =
    [
        512L * 1024 * 1024,
        2L * 1024 * 1024 * 1024,
        10L * 1024 * 1024 * 1024,
        50L * 1024 * 1024 * 1024,
    ];

    /// <summary>
    /// Measures, clears and reads or sets the undo budget; when null, RefreshAsync shows the
    /// no-catalog status and disables the check box.
    /// </summary>
    private readonly IArchiveVersionCleanupService? _cleanupService;
    private readonly IFileVersionService? _versionService;
    private readonly string? _catalogFolderPath;
    /// <summary>
    /// Its token is passed to every service call and is cancelled when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null until the first successful measurement. ClearButton_Click returns while it is null, and
    /// ConfirmAsync reads it without a check.
    /// </summary>
    private ArchiveVersionSpace? _space;
    /// <summary>
    /// Count of folders keeping whole copies, or 0 when it cannot be read; it is reused in the
    /// status text after versioning is turned off.
    /// </summary>
    private int _fullFileFolders;

    /// <summary>
    /// True while the view is writing the measured state into its controls — those writes raise the
    /// same change events a user click does, which would persist a value that was only read.
    /// </summary>
    private bool _suppressToggle;

    /// <summary>True while a budget slider value is being written programmatically.</summary>
    private bool _suppressBudget;

    /// <summary>Parameterless constructor for the Avalonia XAML loader.</summary>
    public CatalogVersionsWindow()
    {
        // Nothing subscribes to Opened in this constructor, so an instance built only through it
        // never measures anything.
        InitializeComponent();
    }

    /// <param name="cleanupService">Cleanup service; <c>null</c> disables the controls.</param>
    /// <param name="versionService">File-version service; <c>null</c> leaves the folder set unread.</param>
    /// <param name="catalogFolderPath">Catalog folder whose version store is managed.</param>
    public CatalogVersionsWindow(
        IArchiveVersionCleanupService? cleanupService,
        IFileVersionService? versionService,
        string? catalogFolderPath)
        : this()
    {
        _cleanupService = cleanupService;
        _versionService = versionService;
        _catalogFolderPath = catalogFolderPath;
        CatalogText.Text = catalogFolderPath ?? string.Empty;
        // Measurement waits until the window is shown, when its controls can be updated.
        Opened += OnOpened;
        // Cancelling here makes pending service calls see a cancelled token after the window is
        // gone.
        Closed += (_, _) => _cts.Cancel();
    }

    /// <summary>Measures the folder once the window has shown.</summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // Unsubscribing limits the automatic refresh to the first opening; later refreshes come
        // from the click handlers.
        Opened -= OnOpened;
        await RefreshAsync();
    }

    /// <summary>
    /// (Re)reads the version store's size and count, off the UI thread.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_cleanupService is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            StatusText.Text = Localizer.Tr("CatalogVersions_NoCatalog");
            VersioningCheckBox.IsEnabled = false;
            return;
        }

        // Locals let the background lambda capture values read on the UI thread rather than the
        // fields.
        var folderPath = _catalogFolderPath;
        var token = _cts.Token;
        try
        {
            // Task.Run keeps any synchronous part of the measurement off the UI thread, and
            // passing the token skips the run when the window has already closed.
            _space = await Task.Run(() => _cleanupService.MeasureAsync(folderPath, token), token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the window closed, so no control is touched.
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not measure the version store for {CatalogFolderPath}.", _catalogFolderPath);
            // On failure the labels and _space keep their previous values and the budget is not
            // read.
            StatusText.Text = Localizer.TrFormat("CatalogVersions_MeasureFailedFormat", ex.Message);
            return;
        }

        // The flag wraps the write so VersioningCheckBox_Click ignores anything it raises.
        _suppressToggle = true;
        VersioningCheckBox.IsChecked = _space.VersioningEnabled;
        _suppressToggle = false;
        try
        {
            // Without a version service the count is 0; otherwise it is the number of folders
            // returned.
            _fullFileFolders = _versionService is null
                ? 0
                : (await _versionService.GetFullFileVersionFoldersAsync(_catalogFolderPath, _cts.Token)).Count;
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Could not list the folders keeping whole copies under {CatalogFolderPath}.",
                _catalogFolderPath);
            // A failed listing counts as zero, which hides the hint, while the measured figures
            // are still shown.
            _fullFileFolders = 0;
        }

        FullFileFoldersText.IsVisible = _fullFileFolders > 0;
        FullFileFoldersText.Text = _fullFileFolders > 0
            ? Localizer.TrFormat("CatalogVersions_FullFileFoldersFormat", _fullFileFolders)
            : string.Empty;
        // Counts use the localizer's current culture for digit grouping.
        VersionsKeptText.Text = _space.VersionsKept.ToString(Localizer.Instance.CurrentCulture);
        FilesCoveredText.Text = _space.FilesCovered.ToString(Localizer.Instance.CurrentCulture);
        VersionBytesText.Text = ByteSizeFormatter.Format(_space.VersionBytes);
        UndoBytesText.Text = ByteSizeFormatter.Format(_space.UndoHistoryBytes);
        TotalBytesText.Text = ByteSizeFormatter.Format(_space.TotalBytes);
        // Clearing stays possible while anything is stored or versioning is on; with 0 bytes and
        // versioning off the button is disabled.
        ClearButton.IsEnabled = _space.TotalBytes > 0 || _space.VersioningEnabled;
        // The budget is read last, so it is reread after every refresh.
        await RefreshBudgetAsync();
    }

    /// <summary>
    /// Reads the managed folder's one-click undo history budget and selects the matching tier.
    /// </summary>
    private async Task RefreshBudgetAsync()
    {
        if (_cleanupService is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            return;
        }

        long budget;
        try
        {
            budget = await _cleanupService.GetUndoHistoryBudgetAsync(_catalogFolderPath, _cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Could not read the undo-history budget for {CatalogFolderPath}.",
                _catalogFolderPath);
            // The combo box is left as it was, and stays empty on the first open.
            return;
        }

        // Keeps the selection writes below from reaching SetUndoHistoryBudgetAsync.
        _suppressBudget = true;
        // Items follow the order of UndoBudgets, so a selected index maps straight back to a byte
        // value.
        UndoBudgetComboBox.ItemsSource = UndoBudgets.Select(ByteSizeFormatter.Format).ToList();
        // Only an exact match selects a tier: 2147483648 bytes gives index 1, while 1073741824
        // gives -1, so nothing is selected and the placeholder shows the stored value.
        var index = Array.IndexOf(UndoBudgets, budget);
        UndoBudgetComboBox.SelectedIndex = index >= 0 ? index : -1;
        if (index < 0)
        {
            UndoBudgetComboBox.PlaceholderText = ByteSizeFormatter.Format(budget);
        }

        _suppressBudget = false;
    }

    /// <summary>
    /// Applies the chosen one-click undo history budget through
    /// <see cref="IArchiveVersionCleanupService.SetUndoHistoryBudgetAsync"/>.
    /// </summary>
    private async void UndoBudgetComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while RefreshBudgetAsync fills the box.
        if (_suppressBudget || _cleanupService is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            return;
        }

        var index = UndoBudgetComboBox.SelectedIndex;
        // Index -1 means nothing is selected, as when the stored budget matches no tier.
        if (index < 0 || index >= UndoBudgets.Length)
        {
            return;
        }

        try
        {
            // No refresh follows, and a failure reuses the versioning-toggle failure text.
            await _cleanupService.SetUndoHistoryBudgetAsync(
                _catalogFolderPath, UndoBudgets[index], _cts.Token);
            StatusText.Text = Localizer.TrFormat(
                "CatalogVersions_UndoBudgetSetFormat",
                ByteSizeFormatter.Format(UndoBudgets[index]));
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Could not set the undo-history budget for {CatalogFolderPath}.",
                _catalogFolderPath);
            StatusText.Text = Localizer.TrFormat("CatalogVersions_ToggleFailedFormat", ex.Message);
        }
    }

    /// <summary>
    /// Turns the catalog's version store on or off through
    /// <see cref="IFileVersionService.SetVersioningEnabledAsync"/>.
    /// </summary>
    private async void VersioningCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        if (_suppressToggle || _versionService is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            return;
        }

        // A null IsChecked counts as off.
        var enabled = VersioningCheckBox.IsChecked == true;
        try
        {
            await _versionService.SetVersioningEnabledAsync(_catalogFolderPath, enabled, _cts.Token);
            // Turning versioning off reports how many folders still keep whole copies, when that
            // count is above zero.
            StatusText.Text = enabled
                ? Localizer.Tr("CatalogVersions_TurnedOn")
                : _fullFileFolders > 0
                    ? Localizer.TrFormat("CatalogVersions_TurnedOffWithFoldersFormat", _fullFileFolders)
                    : Localizer.Tr("CatalogVersions_TurnedOff");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not change versioning for {CatalogFolderPath}.", _catalogFolderPath);
            // Puts the check box back to its previous state without re-entering this handler.
            _suppressToggle = true;
            VersioningCheckBox.IsChecked = !enabled;
            _suppressToggle = false;
            StatusText.Text = Localizer.TrFormat("CatalogVersions_ToggleFailedFormat", ex.Message);
        }

        // Refreshing in both outcomes makes the labels and check box follow what the service now
        // reports.
        await RefreshAsync();
    }

    /// <summary>
    /// Clears the version store for the managed catalog folder, after a confirmation prompt.
    /// </summary>
    private async void ClearButton_Click(object? sender, RoutedEventArgs e)
    {
        // The confirmation text needs the last measurement, so nothing happens before one
        // succeeds.
        if (_cleanupService is null || _space is null || string.IsNullOrWhiteSpace(_catalogFolderPath))
        {
            return;
        }

        var confirmed = await ConfirmAsync();
        if (!confirmed)
        {
            return;
        }

        // RefreshAsync re-enables the button from the new measurement, or leaves it disabled when
        // that measurement fails.
        ClearButton.IsEnabled = false;
        StatusText.Text = Localizer.Tr("CatalogVersions_Clearing");

        ArchiveVersionClearResult result;
        try
        {
            var folderPath = _catalogFolderPath;
            var token = _cts.Token;
            result = await Task.Run(() => _cleanupService.ClearAsync(folderPath, token), token);
            // A complete clear reports bytes and versions removed; a partial one reports bytes and
            // the service's message, or an empty string when there is none.
            StatusText.Text = result.Complete
                ? Localizer.Instance.Format(
                    "CatalogVersions_ClearedFormat",
                    ByteSizeFormatter.Format(result.BytesReclaimed), result.VersionsRemoved)
                : Localizer.Instance.Format(
                    "CatalogVersions_ClearedPartlyFormat",
                    ByteSizeFormatter.Format(result.BytesReclaimed), result.Message ?? string.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not clear the versions for {CatalogFolderPath}.", _catalogFolderPath);
            StatusText.Text = Localizer.TrFormat("CatalogVersions_ClearFailedFormat", ex.Message);
        }

        // After cancellation the refresh's own Task.Run sees the cancelled token and returns
        // without touching controls.
        await RefreshAsync();
    }

    /// <summary>
    /// Asks before deleting the catalog's version history.
    /// </summary>
    private async Task<bool> ConfirmAsync()
    {
        // The caller has already checked that _space is not null.
        var warning = Localizer.Instance.Format(
            "CatalogVersions_ConfirmFormat",
            ByteSizeFormatter.Format(_space!.TotalBytes), _space.VersionsKept,
            ByteSizeFormatter.Format(_space.UndoHistoryBytes));

        // Both handlers capture this; it stays false when the dialog closes through Cancel, Escape
        // or the title bar.
        var confirmed = false;
        // Declared before the buttons so their handlers can close it; it is assigned before any
        // click can happen.
        Window? dialog = null;
        var accept = new Button { Content = Localizer.Tr("CatalogVersions_ConfirmAccept"), MinWidth = 200 };
        accept.Click += (_, _) =>
        {
            confirmed = true;
            dialog?.Close();
        };
        // IsCancel makes Escape press this button.
        var cancel = new Button { Content = Localizer.Tr("Common_Cancel"), MinWidth = 110, IsCancel = true };
        cancel.Click += (_, _) => dialog?.Close();

        dialog = new Window
        {
            Title = Localizer.Tr("CatalogVersions_ConfirmTitle"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = warning, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancel, accept },
                    },
                },
            },
        };
        // The dialog is modal to this window, and the flag is read only after it closes.
        await dialog.ShowDialog(this);
        return confirmed;
    }

    /// <summary>
    /// Closes the window from the close button.
    /// </summary>
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Closing raises Closed, which cancels the token for any pending service call.
        Close();
    }
}
