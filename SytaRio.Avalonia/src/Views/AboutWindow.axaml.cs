/*
 * An About window that shows a computed version string, moves by dragging its own title bar and
 * closes from a button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;


namespace SytaRio.App.Avalonia.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // Setting itself as DataContext lets the markup bind to VersionText.
        DataContext = this;
    }

    public string VersionText { get; } = AppVersion.BuildVersionText();

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
