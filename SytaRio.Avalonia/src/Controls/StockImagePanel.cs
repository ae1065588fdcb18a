using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Constants;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>
/// The metadata dock's Stocks tab: for one selected image, each configured stock platform with the
/// image's upload status there, which the user can change. Several images or none show only the
/// summary line.
/// </summary>
public sealed class StockImagePanel : UserControl
{
    /// <summary>
    /// The order here fixes the combo box indexes. Item i of the list is StatusCodes[i], and
    /// SelectionChanged maps the index back through this array.
    /// </summary>
    private static readonly string[] StatusCodes =
    [
        StockStatusCodes.NotUploaded,
        StockStatusCodes.UploadedAccepted,
        StockStatusCodes.UploadedNotAccepted,
    ];

    private readonly IImageStockService? _stockService;
    private readonly TextBlock _statusText;
    private readonly TextBlock _summaryText;
    private readonly StackPanel _entriesPanel;
    private CancellationTokenSource? _loadCts;

    public StockImagePanel()
    {
        // The service may be absent. LoadFilesAsync then never queries and the panel shows only
        // the summary texts.
        _stockService = App.Services?.GetService<IImageStockService>();
        _statusText = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _summaryText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 11 };
        _entriesPanel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        var root = new StackPanel { Spacing = 4, Margin = new Thickness(4, 8, 4, 4) };
        root.Children.Add(_statusText);
        root.Children.Add(_summaryText);
        root.Children.Add(_entriesPanel);
        Content = new ScrollViewer { Content = root };
        ClearSelection();
    }

    public async Task LoadFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        // Cancels the previous load before starting one linked to the caller's token, so only the
        // latest selection reaches Apply.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var loadCt = _loadCts.Token;

        // Blank paths are dropped, and paths differing only in case count once, so the same file
        // selected twice still counts as one image.
        var paths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count != 1 || _stockService is null)
        {
            ClearSelection();
            if (paths.Count > 1)
                _statusText.Text = Localizer.Tr("ImageStockService_Summary_SelectSingleImage");
            return;
        }

        try
        {
            var state = await _stockService.GetImageStockStateAsync(paths[0], loadCt);
            // A newer selection may have started while this one was loading; its result wins.
            if (loadCt.IsCancellationRequested)
                return;
            Apply(state);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load stock state for {Path}.", paths[0]);
            _statusText.Text = Localizer.TrFormat("MainWindowVm_Status_StockLoadFailedFormat", ex.Message);
        }
    }

    public void ClearSelection()
    {
        _entriesPanel.Children.Clear();
        _statusText.Text = Localizer.Tr("ImageStockService_Status_NoImageSelected");
        _summaryText.Text = Localizer.Tr("ImageStockService_Summary_SelectSingleImage");
    }

    private void Apply(ImageStockPanelState? state)
    {
        _entriesPanel.Children.Clear();
        if (state is null)
        {
            ClearSelection();
            return;
        }

        _statusText.Text = state.StatusText;
        _summaryText.Text = state.SummaryText;
        foreach (var entry in state.Entries)
            _entriesPanel.Children.Add(CreateEntryRow(state.FilePath, entry, state.HasIndexedCatalogEntry));
    }

    private Grid CreateEntryRow(string filePath, ImageStockEntryView entry, bool canEdit)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(new TextBlock
        {
            Text = entry.StockName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // A code missing from StatusCodes after normalizing gives index -1, an empty selection.
        var statusBox = new ComboBox
        {
            MinWidth = 170,
            IsEnabled = canEdit,
            ItemsSource = StatusCodes.Select(StatusText).ToList(),
            SelectedIndex = Array.IndexOf(StatusCodes, StockStatusCodes.Normalize(entry.StatusCode))
        };
        Grid.SetColumn(statusBox, 1);
        // The handler is attached after the initial SelectedIndex, so building the row saves
        // nothing. Resetting the index in the catch raises this again. The equality check then
        // returns because entry.StatusCode still holds the old code.
        statusBox.SelectionChanged += async (_, _) =>
        {
            if (_stockService is null || statusBox.SelectedIndex < 0)
                return;
            var code = StatusCodes[statusBox.SelectedIndex];
            if (string.Equals(code, StockStatusCodes.Normalize(entry.StatusCode), StringComparison.Ordinal))
                return;
            try
            {
                await _stockService.SetStockStatusAsync(filePath, entry.StockPlatformId, code);
                // Updated only after a successful save, so it stays the value to fall back to on
                // failure.
                entry.StatusCode = code;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to save the stock status of {Path} for {Stock}.", filePath, entry.StockName);
                _statusText.Text = ex.Message;
                statusBox.SelectedIndex = Array.IndexOf(StatusCodes, StockStatusCodes.Normalize(entry.StatusCode));
            }
        };
        row.Children.Add(statusBox);
        return row;
    }

    /// <summary>
    /// Any other code, including unknown ones, shows the not-uploaded label.
    /// </summary>
    private static string StatusText(string code) => code switch
    {
        StockStatusCodes.UploadedAccepted => Localizer.Tr("Duplicates_Stock_UploadedAccepted"),
        StockStatusCodes.UploadedNotAccepted => Localizer.Tr("Duplicates_Stock_UploadedNotAccepted"),
        _ => Localizer.Tr("Duplicates_Stock_NotUploaded"),
    };
}
