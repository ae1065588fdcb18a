using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Dialog that lets the user review and edit AI attribution details.
/// </summary>
public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>Creates a new instance of the <see cref="AiAttributionWindow"/> class.</summary>
    public AiAttributionWindow()
    {
        InitializeComponent();
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sends a PropertyChanged notification.</summary>
    /// <param name="propertyName">Property that changed.</param>
    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Builds the layout of a single attribution entry: a bold heading above a wrapped description.</summary>
    private static StackPanel BuildAttributionEntry()
    {
        // The top-only margin spaces consecutive entries apart.
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0)
        };

        var heading = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        // Both bindings have no explicit source, so they resolve against the inherited
        // DataContext, which must expose Title and Description.
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(heading);

        var description = new TextBlock();
        // The brush is looked up from resources and re-applied when they change, so a theme switch
        // recolours the description without rebuilding the entry.
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("AppSecondaryForegroundBrush"));
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(description);

        return panel;
    }
}
