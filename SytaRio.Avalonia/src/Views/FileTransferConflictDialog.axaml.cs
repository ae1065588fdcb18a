/*
 * Fills the conflict dialog's texts from one request and closes it with the pressed button's
 * action together with the state of the apply-to-all check box. The request's file name, source,
 * destination and count of sidecar files being replaced are formatted through the localizer, and
 * the sidecar line appears only when that count is above zero.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Asks what to do with one file whose destination already exists: keep both (the incoming file is
/// renamed), overwrite the original, skip it, or cancel the transfer. Closes with a
/// FileTransferConflictResolution; closing without a choice gives null.
/// </summary>
public partial class FileTransferConflictDialog : Window
{
    public FileTransferConflictDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded and the named text controls
    /// exist before they are filled.
    /// </summary>
    public FileTransferConflictDialog(FileTransferConflictRequest request) : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        HeadlineText.Text = Localizer.Instance.Format(
            request.Move ? "FileTransferConflict_MoveHeadlineFormat" : "FileTransferConflict_CopyHeadlineFormat",
            Path.GetFileName(request.DestinationPath));
        SourceText.Text = Localizer.Instance.Format("FileTransferConflict_SourceFormat", request.SourcePath);
        DestinationText.Text = Localizer.Instance.Format("FileTransferConflict_DestinationFormat", request.DestinationPath);
        // A null sidecar list counts as zero, the same as an empty one.
        var sidecars = request.DestinationSidecarPathsBeingReplaced?.Count ?? 0;
        SidecarText.Text = sidecars > 0
            ? Localizer.Instance.Format("FileTransferConflict_SidecarsReplacedFormat", sidecars)
            : string.Empty;
        // With no sidecars the line is both emptied and hidden, so it takes no space in the
        // layout.
        SidecarText.IsVisible = sidecars > 0;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an unset or indeterminate box counts as false.
    /// </summary>
    private void Choose(FileTransferConflictAction action) =>
        Close(new FileTransferConflictResolution { Action = action, ApplyToAll = ApplyToAllCheck.IsChecked == true });

    private void KeepBothButton_Click(object? sender, RoutedEventArgs e) => Choose(FileTransferConflictAction.KeepBothByRenaming);

    private void OverwriteButton_Click(object? sender, RoutedEventArgs e) => Choose(FileTransferConflictAction.BatchOverwriteOriginals);

    private void SkipButton_Click(object? sender, RoutedEventArgs e) => Choose(FileTransferConflictAction.Skip);

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Choose(FileTransferConflictAction.Cancel);
}
