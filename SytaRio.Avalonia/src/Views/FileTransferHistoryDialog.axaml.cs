using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Asks how files that carry version history are taken into the destination folder. Closes with a
/// FileTransferHistoryAction; closing without a choice gives null. The default button is the answer
/// the unattended decision gives: the clean original with both dates where the destination keeps
/// history, the paste time first where it does not.
/// </summary>
public partial class FileTransferHistoryDialog : Window
{
    public FileTransferHistoryDialog()
    {
        InitializeComponent();
    }

    public FileTransferHistoryDialog(FileTransferHistoryRequest request) : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        HeadlineText.Text = Localizer.Instance.Format("FileTransferHistory_HeadlineFormat", request.FileCount, request.DestinationFolderPath);
        BodyText.Text = Localizer.Instance.Format(
            request.DestinationKeepsHistory ? "FileTransferHistory_KeepsHistoryBodyFormat" : "FileTransferHistory_NoHistoryBodyFormat",
            request.VersionCount,
            ByteSizeFormatter.Format(request.VersionBytes));
        KeepCleanOriginalButton.IsDefault = request.DestinationKeepsHistory;
        SwapPasteTimeButton.IsDefault = !request.DestinationKeepsHistory;
    }

    private void KeepCleanOriginalButton_Click(object? sender, RoutedEventArgs e) => Close(FileTransferHistoryAction.KeepCleanOriginalBothDates);

    private void SwapPasteTimeButton_Click(object? sender, RoutedEventArgs e) => Close(FileTransferHistoryAction.SwapPasteTimeFirst);

    private void SkipButton_Click(object? sender, RoutedEventArgs e) => Close(FileTransferHistoryAction.Skip);

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(FileTransferHistoryAction.Cancel);
}
