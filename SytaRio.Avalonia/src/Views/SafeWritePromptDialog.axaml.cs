using System;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SytaRio.App.Avalonia.Views;

public partial class SafeWritePromptDialog : Window
{
    public SafeWritePromptDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so DeviceText exists before it is filled.
    /// </summary>
    public SafeWritePromptDialog(SafeWritePromptRequest request)
        : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        DeviceText.Text = Localizer.Instance.Format(
            "SafeWrite_PromptDevice",
            DescribeKind(request.DeviceKind),
            request.DeviceRoot,
            request.FolderPath);
    }

    /// <summary>
    /// Unlisted kinds fall back to the unknown text rather than throwing.
    /// </summary>
    private static string DescribeKind(RemovableMediaKind kind) => kind switch
    {
        RemovableMediaKind.Network => Localizer.Tr("SafeWrite_DeviceKind_Network"),
        RemovableMediaKind.Optical => Localizer.Tr("SafeWrite_DeviceKind_Optical"),
        RemovableMediaKind.Removable => Localizer.Tr("SafeWrite_DeviceKind_Removable"),
        _ => Localizer.Tr("SafeWrite_DeviceKind_Unknown")
    };

    private void EnableButton_Click(object? sender, RoutedEventArgs e)
    {
        // Enter also lands here, as this is the default button.
        Close(true);
    }

    private void DeclineButton_Click(object? sender, RoutedEventArgs e)
    {
        // Escape also lands here, since Decline is the cancel button.
        Close(false);
    }
}
