/*
 * Shows edge-artifact trim settings in three numeric boxes and returns edited values to the
 * caller. The constructor fills the boxes from the normalized input, with confidence shown as a
 * percentage. OK rebuilds the settings from the boxes into Settings and closes with true. Cancel
 * closes with false and leaves Settings at its default.
 */
using Avalonia;
using Avalonia.Controls;

using Avalonia.Interactivity;
using SytaRio.Services.VisualIntelligence;
using AppWindow = global::Avalonia.Controls.Window;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Custom-styled Avalonia dialog for <see cref="EdgeArtifactTrimSettings"/>. Visually it matches
/// the rest of the app's `axaml`-authored dialogs (custom Border frame + custom title bar)
/// instead of a stock platform titlebar.
/// </summary>
public partial class EdgeArtifactTrimDialog : AppWindow
{
    public EdgeArtifactTrimDialog()
        : this(EdgeArtifactTrimSettings.Default, string.Empty)
    {
    }

    public EdgeArtifactTrimSettings Settings { get; private set; } = EdgeArtifactTrimSettings.Default;

    public EdgeArtifactTrimDialog(EdgeArtifactTrimSettings settings, string scopeText)
    {
        InitializeComponent();

        var normalized = settings.Normalized();
        MaxPixelsBox.Value = normalized.MaxTrimPixelsPerSide;
        MaxPercentBox.Value = (decimal)normalized.MaxTrimPercentPerSide;
        // Confidence is held as a fraction but edited as a whole percent, so 0.857 becomes 85.7
        // and rounds to 86.
        MinConfidenceBox.Value = Math.Round((decimal)(normalized.MinimumConfidence * 100d));
        ScopeLabel.Text = scopeText;
        ScopeLabel.IsVisible = !string.IsNullOrWhiteSpace(scopeText);
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        var defaults = EdgeArtifactTrimSettings.Default;
        // An empty box falls back to the matching default. Confidence is divided by 100 to undo
        // the percent scaling, and the result is normalized like the constructor input.
        Settings = new EdgeArtifactTrimSettings
        {
            MaxTrimPixelsPerSide = (int)(MaxPixelsBox.Value ?? defaults.MaxTrimPixelsPerSide),
            MaxTrimPercentPerSide = (double)(MaxPercentBox.Value ?? (decimal)defaults.MaxTrimPercentPerSide),
            MinimumConfidence = (double)(MinConfidenceBox.Value ?? (decimal)(defaults.MinimumConfidence * 100d)) / 100d
        }.Normalized();
        Close(true);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void TitleBar_PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        // The dialog has no platform title bar, so a left-button press on the custom one starts
        // moving the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
