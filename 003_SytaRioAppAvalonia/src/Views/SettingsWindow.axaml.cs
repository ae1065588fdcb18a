using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using SytaRio.App.Avalonia.ViewModels;

namespace SytaRio.App.Avalonia.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The XAML Back button refers to this handler by name, so keep the names in step.
    /// </summary>
    private void Back_Click(object? sender, RoutedEventArgs e) => Close();
}
