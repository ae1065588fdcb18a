/*
 * Fills the integration dialog's controls from a starting set of options, keeps four slider,
 * text-box and button groups in step, and turns the controls back into an options record when
 * Start is pressed. The constructor takes the previous run's options, or the defaults, as _base
 * and applies them to the controls. It then wires each slider group through a SliderBoxSync and
 * makes the dialog its own DataContext, so bindings see CanStart, ScratchInfo and
 * ScratchWatermark. BuildOptions copies _base, so any option without a control here keeps its
 * earlier value. Result stays null unless Start goes through.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class AstroIntegrationDialog
{
    /// <summary>
    /// Holds the starting values for the controls and the record BuildOptions copies from. The
    /// constructor replaces the default with the previous run's options when it is given any.
    /// </summary>
    private readonly AstroIntegrationOptions _base = AstroIntegrationOptions.Default;
    private readonly long _scratchBytes;
    private readonly string _defaultScratch = string.Empty;

    /// <summary>
    /// Declared new because the window base already has a PropertyChanged member. This event is
    /// raised only for CanStart, when either format box changes.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The options chosen with Start; null when the dialog was cancelled or closed.</summary>
    public AstroIntegrationOptions? Result { get; private set; }

    public bool HasPreviousSettings { get; }

    /// <summary>The scratch folder the integration uses when the box is left empty.</summary>
    public string ScratchWatermark => _defaultScratch;

    /// <summary>
    /// Converts bytes to GiB with one decimal, in the current culture. For example, 5368709120
    /// bytes gives 5368709120 / 1024 / 1024 / 1024 = 5.0, shown as "5.0 GB". Zero or a negative
    /// count gives empty text.
    /// </summary>
    public string ScratchInfo => _scratchBytes > 0
        ? string.Format(CultureInfo.CurrentCulture, "{0:0.0} GB", _scratchBytes / 1024.0 / 1024.0 / 1024.0)
        : string.Empty;

    /// <summary>A run writes at least one output format.</summary>
    public bool CanStart => FitsCheck.IsChecked == true || TiffCheck.IsChecked == true;

    public AstroIntegrationDialog(string catalogFolder, long scratchBytes, AstroIntegrationOptions? previous)
        : this()
    {
        _scratchBytes = scratchBytes;
        // Used only as the box's watermark. An empty box still yields an empty ScratchDirectory in
        // BuildOptions.
        _defaultScratch = Path.Combine(catalogFolder, ".sytario", "astro-scratch");
        HasPreviousSettings = previous is not null;
        _base = previous ?? AstroIntegrationOptions.Default;

        // The engine has no weighted-mean method (frame weights are their own switch), so only the
        // methods it stacks with are offered.
        MethodWeightedMean.IsVisible = false;

        // Apply runs before the pairs are built, so the slider values it sets change the controls
        // before any sync handler is attached. Each pair's Sync is then called once.
        Apply(_base);
        foreach (var sync in new[]
                 {
                     Pair(ColourBoostSlider, ColourBoostBox, ColourBoostDown, ColourBoostUp),
                     Pair(TightenSlider, TightenBox, TightenDown, TightenUp),
                     Pair(EccentricitySlider, EccentricityBox, EccentricityDown, EccentricityUp),
                     Pair(SkySuppressionSlider, SkySuppressionBox, SkySuppressionDown, SkySuppressionUp)
                 })
            sync.Sync();

        // CanStart is computed, not stored, so both format boxes must raise its change by hand, or
        // a bound Start button would keep its old enabled state.
        FitsCheck.IsCheckedChanged += (_, _) => RaisePropertyChanged(nameof(CanStart));
        TiffCheck.IsCheckedChanged += (_, _) => RaisePropertyChanged(nameof(CanStart));
        DataContext = this;
    }

    private static SliderBoxSync Pair(Slider slider, TextBox box, Button less, Button more)
    {
        // The sync object stays reachable through the handlers attached to its controls. Pair
        // returns it only for the single Sync call.
        var sync = new SliderBoxSync { slider = slider, box = box, less = less, more = more };
        slider.PropertyChanged += sync.OnSliderPropertyChanged!;
        box.TextChanged += sync.OnBoxTextChanged!;
        box.LostFocus += sync.OnBoxLostFocus!;
        less.Click += sync.OnLessClick!;
        more.Click += sync.OnMoreClick!;
        return sync;
    }

    private void Apply(AstroIntegrationOptions options)
    {
        MethodSigmaClip.IsChecked = options.Method == AstroStackMethod.SigmaClip;
        MethodMedian.IsChecked = options.Method == AstroStackMethod.Median;
        MethodMean.IsChecked = options.Method == AstroStackMethod.Average;
        ClipSigmaSlider.Value = options.ClipSigma;
        UseWeightsCheck.IsChecked = options.UseFrameWeights;
        UseAiCheck.IsChecked = options.UseAiWeighting;
        ExcludeRejectedCheck.IsChecked = options.ExcludeRejectedFrames;
        RejectionMapCheck.IsChecked = options.WriteRejectionMap;
        FitsCheck.IsChecked = options.Formats.HasFlag(AstroOutputFormats.Fits);
        TiffCheck.IsChecked = options.Formats.HasFlag(AstroOutputFormats.Tiff);
        CameraWhiteBalanceCheck.IsChecked = options.ApplyCameraWhiteBalance;
        // Remove maps to index 1, CoolNight to 2, and any other value to 0. BuildOptions reads
        // index 0 back as Preserve, so this mapping and the combo box's item order must stay in
        // step.
        SkyColourBox.SelectedIndex = options.SkyColour switch
        {
            AstroSkyColour.Remove => 1,
            AstroSkyColour.CoolNight => 2,
            _ => 0
        };
        ColourBoostSlider.Value = options.ColourBoost;
        TightenSlider.Value = options.StarTightening;
        RemoveTrailsCheck.IsChecked = options.RemoveSatelliteTrails;
        // The eccentricity is a fraction, while the slider works in hundredths. For example, 0.65
        // sets the slider to 65, and BuildOptions turns 65 back into 0.65, so only two decimals
        // survive a round trip.
        EccentricitySlider.Value = Math.Round(options.MaximumEccentricity * 100);
        RemoveVignettingCheck.IsChecked = options.RemoveVignetting;
        RemoveLightPollutionCheck.IsChecked = options.RemoveLightPollution;
        CurvedBackgroundCheck.IsChecked = options.CurvedBackground;
        SkySuppressionSlider.Value = options.SkySuppression;
        ScratchBox.Text = options.ScratchDirectory;
    }

    /// <summary>
    /// The with-expression copies _base, and the properties listed below override the copy.
    /// </summary>
    private AstroIntegrationOptions BuildOptions() => _base with
    {
        // A method without a button here (minimum/maximum) is kept from the previous run.
        Method = MethodSigmaClip.IsChecked == true ? AstroStackMethod.SigmaClip
            : MethodMedian.IsChecked == true ? AstroStackMethod.Median
            : MethodMean.IsChecked == true ? AstroStackMethod.Average
            : _base.Method,
        ClipSigma = ClipSigmaSlider.Value,
        UseFrameWeights = UseWeightsCheck.IsChecked == true,
        UseAiWeighting = UseAiCheck.IsChecked == true,
        ExcludeRejectedFrames = ExcludeRejectedCheck.IsChecked == true,
        WriteRejectionMap = RejectionMapCheck.IsChecked == true,
        Formats = (FitsCheck.IsChecked == true ? AstroOutputFormats.Fits : 0)
                  | (TiffCheck.IsChecked == true ? AstroOutputFormats.Tiff : 0),
        ApplyCameraWhiteBalance = CameraWhiteBalanceCheck.IsChecked == true,
        SkyColour = SkyColourBox.SelectedIndex switch
        {
            1 => AstroSkyColour.Remove,
            2 => AstroSkyColour.CoolNight,
            _ => AstroSkyColour.Preserve
        },
        ColourBoost = (int)Math.Round(ColourBoostSlider.Value),
        StarTightening = (int)Math.Round(TightenSlider.Value),
        RemoveSatelliteTrails = RemoveTrailsCheck.IsChecked == true,
        MaximumEccentricity = Math.Round(EccentricitySlider.Value) / 100.0,
        RemoveVignetting = RemoveVignettingCheck.IsChecked == true,
        RemoveLightPollution = RemoveLightPollutionCheck.IsChecked == true,
        CurvedBackground = CurvedBackgroundCheck.IsChecked == true,
        SkySuppression = (int)Math.Round(SkySuppressionSlider.Value),
        ScratchDirectory = ScratchBox.Text?.Trim() ?? string.Empty
    };

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // A null Result tells the caller the dialog was cancelled rather than started.
        Result = null;
        Close();
    }

    private void StartButton_Click(object? sender, RoutedEventArgs e)
    {
        // Start is checked again here, so options with no output format (Formats equal to 0) are
        // never returned.
        if (!CanStart) return;
        Result = BuildOptions();
        Close();
    }

    private async void BrowseScratchButton_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Tr("Astro_Integrate_Scratch"),
            AllowMultiple = false
        });
        // A cancelled picker returns an empty list, and a folder with no local path returns none.
        // In both cases the box keeps its text.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { Length: > 0 } path)
            ScratchBox.Text = path;
    }

    private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
