/*
 * Shows a dialog with a localized count line and a reason text, then closes with an
 * UnprotectedBatchAction chosen by the pressed button, which becomes the dialog's result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class MetadataProtectionDialog : Window
{
    public MetadataProtectionDialog() : this(0, 0, string.Empty)
    {
    }

    public string Counts { get; } = string.Empty;
    public string Reason { get; } = string.Empty;

    public MetadataProtectionDialog(int fileCount, int fieldCount, string reason)
    {
        // Field count is passed before file count, so the format's first placeholder takes fields.
        Counts = Localizer.Instance.Format("MetadataProtectionDialog_CountsFormat", fieldCount, fileCount);
        Reason = reason;
        InitializeComponent();
        // The properties are get-only with no change notification, so they are set before binding.
        DataContext = this;
    }

    private void RetryButton_Click(object? sender, RoutedEventArgs e) => Close(UnprotectedBatchAction.Retry);
    private void ContinueButton_Click(object? sender, RoutedEventArgs e) => Close(UnprotectedBatchAction.Apply);
    private void StopButton_Click(object? sender, RoutedEventArgs e) => Close(UnprotectedBatchAction.Cancel);
    /// <summary>
    /// The close button returns the same result as Stop.
    /// </summary>
    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close(UnprotectedBatchAction.Cancel);

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
