using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Holds the metadata panel outside the main window. The Dock button closes it with the panel
/// going back into the dock expanded; any other close (the window's own close button, Alt+F4)
/// closes the panel entirely.
/// </summary>
public partial class FloatingMetadataWindow : Window
{
    public FloatingMetadataWindow()
    {
        InitializeComponent();
    }

    /// <summary>True when the window was closed without docking the panel back.</summary>
    public bool CloseEntirely { get; private set; } = true;

    private void DockButton_Click(object? sender, RoutedEventArgs e)
    {
        CloseEntirely = false;
        Close();
    }
}
