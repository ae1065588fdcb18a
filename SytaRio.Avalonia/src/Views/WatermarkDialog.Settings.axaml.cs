/*
 * Mirrors the dialog's form controls into WatermarkSettings and WatermarkOutputOptions and back.
 * It enables Apply only while the form can produce output, and debounces preview renders. The
 * constructor keeps only the sources the service accepts, fills the controls, and then wires
 * change handlers, so the initial values fire none of them. Every layer edit goes through
 * OnChanged, which re-checks Apply and restarts a 120 ms timer whose tick starts
 * RenderPreviewAsync. Presets load once the window opens, and PresetsLoaded completes afterwards
 * even if that load throws. Closing cancels any pending preview and disposes the current bitmap.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class WatermarkDialog : Window, INotifyPropertyChanged
{
    private const int PreviewMaxEdge = 1400;
    /// <summary>
    /// Each change restarts the timer, so a preview render starts only after 120 ms pass with no
    /// further edit.
    /// </summary>
    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// The first source that passed the constructor's filter; null when none passed or no service
    /// was given.
    /// </summary>
    private readonly string? _previewSource;
    /// <summary>
    /// Apply stays disabled while this is zero.
    /// </summary>
    private readonly int _writableCount;
    private readonly string? _defaultFamily;
    private readonly IWatermarkService? _service;
    private readonly IWatermarkPresetStore? _presetStore;
    private readonly List<WatermarkPreset> _presets = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting PresetsLoaded does not run inline inside
    /// the Opened handler when the result is set.
    /// </summary>
    private readonly TaskCompletionSource _presetsLoaded = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DispatcherTimer _previewTimer;
    private IBrush _colorSwatch = Brushes.Transparent;
    /// <summary>
    /// True while ApplySettings writes to the controls, so OnChanged ignores the change events
    /// those writes raise.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by the Closed handler; once it is set, SchedulePreview does nothing, so a late control
    /// event cannot restart the timer.
    /// </summary>
    private bool _closed;
    private bool _previewRunning;
    private bool _previewPending;
    private CancellationTokenSource? _previewCts;
    private Bitmap? _previewBitmap;

    /// <summary>
    /// With no sources and no service, the writable count is zero and Apply can never become
    /// enabled; the controls show default settings.
    /// </summary>
    public WatermarkDialog()
        : this(
            Array.Empty<string>(),
            null,
            null,
            null,
            new WatermarkSettings(),
            new WatermarkOutputOptions())
    {
    }

    public WatermarkDialog(
        IReadOnlyList<string> sources,
        IWatermarkService? service,
        IWatermarkPresetStore? presetStore,
        IWatermarkFontCatalog? fonts,
        WatermarkSettings initial,
        WatermarkOutputOptions initialOutput)
    {
        _service = service;
        _presetStore = presetStore;
        // A source counts only if the service supports it and it exists on disk at construction
        // time. For example, with three paths of which one is missing, the count is 2 and the
        // preview source is the first of the two that remain.
        var writable = service is null
            ? new List<string>()
            : sources.Where(path => service.IsSupportedSource(path) && File.Exists(path)).ToList();
        _previewSource = writable.FirstOrDefault();
        _writableCount = writable.Count;
        FontFamilies = fonts?.ListFamilies() ?? Array.Empty<string>();
        _defaultFamily = fonts?.DefaultFamily;
        // The controls exist only after InitializeComponent. FontFamilies is assigned before it,
        // so bindings through DataContext see the list at once.
        InitializeComponent();
        DataContext = this;
        _previewTimer = new DispatcherTimer { Interval = PreviewDelay };
        _previewTimer.Tick += (_, _) =>
        {
            // The timer is stopped first so that it fires once per burst of edits; the render task
            // is discarded, not awaited.
            _previewTimer.Stop();
            _ = RenderPreviewAsync();
        };

        // The controls are filled before WireChanges, so none of these writes reaches OnChanged.
        // Panels, the Apply state and one preview are then set up explicitly.
        ApplySettings(initial, fonts?.DefaultFamily);
        ApplyOutput(initialOutput);
        WireChanges();
        UpdatePanels();
        UpdateCanApply();
        SchedulePreview();
        Opened += async (_, _) =>
        {
            // try/finally makes PresetsLoaded complete even when loading throws; TrySetResult does
            // not throw if the task is already complete.
            try
            {
                await LoadPresetsAsync(null);
            }
            finally
            {
                _presetsLoaded.TrySetResult();
            }
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _previewPending = false;
            _previewTimer.Stop();
            _previewCts?.Cancel();
            // The image source is cleared before disposal so the control no longer holds the
            // bitmap when it is disposed.
            PreviewImage.Source = null;
            _previewBitmap?.Dispose();
            _previewBitmap = null;
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<string> FontFamilies { get; }

    public ObservableCollection<string> PresetNames { get; } = new();

    public IBrush ColorSwatch
    {
        get => _colorSwatch;
        private set
        {
            _colorSwatch = value;
            Raise(nameof(ColorSwatch));
        }
    }

    public WatermarkDialogResult? Result { get; private set; }
    public Task PresetsLoaded => _presetsLoaded.Task;

    /// <summary>
    /// Edits that change the watermark go through OnChanged. Kind and margin-mode edits also toggle
    /// panels. Output edits only re-check Apply, because they do not change the preview.
    /// </summary>
    private void WireChanges()
    {
        KindTextRadio.IsCheckedChanged += (_, _) =>
        {
            UpdatePanels();
            OnChanged();
        };
        KindImageRadio.IsCheckedChanged += (_, _) =>
        {
            UpdatePanels();
            OnChanged();
        };
        TextBox.TextChanged += (_, _) => OnChanged();
        TextBox.KeyDown += TextBox_KeyDown;
        FontBox.SelectionChanged += (_, _) => OnChanged();
        BoldCheck.IsCheckedChanged += (_, _) => OnChanged();
        ItalicCheck.IsCheckedChanged += (_, _) => OnChanged();
        ColorBox.TextChanged += (_, _) =>
        {
            UpdateSwatch();
            OnChanged();
        };
        OpacityBox.ValueChanged += (_, _) => OnChanged();
        OuterGlowCheck.IsCheckedChanged += (_, _) => OnChanged();
        OuterGlowColorBox.TextChanged += (_, _) => OnChanged();
        OuterGlowDistanceBox.ValueChanged += (_, _) => OnChanged();
        InnerGlowCheck.IsCheckedChanged += (_, _) => OnChanged();
        InnerGlowColorBox.TextChanged += (_, _) => OnChanged();
        InnerGlowDistanceBox.ValueChanged += (_, _) => OnChanged();
        ImagePathBox.TextChanged += (_, _) => OnChanged();
        SizeBox.ValueChanged += (_, _) => OnChanged();
        SizeModeBox.SelectionChanged += (_, _) => OnChanged();
        MarginBox.ValueChanged += (_, _) => OnChanged();
        MarginModeBox.SelectionChanged += (_, _) =>
        {
            UpdatePanels();
            OnChanged();
        };
        DpiBox.ValueChanged += (_, _) => OnChanged();
        RotationBox.ValueChanged += (_, _) => OnChanged();
        PositionBox.SelectionChanged += (_, _) => OnChanged();
        OutputBesideRadio.IsCheckedChanged += (_, _) =>
        {
            UpdatePanels();
            UpdateCanApply();
        };
        OutputFolderRadio.IsCheckedChanged += (_, _) =>
        {
            UpdatePanels();
            UpdateCanApply();
        };
        FolderBox.TextChanged += (_, _) => UpdateCanApply();
        SuffixBox.TextChanged += (_, _) => UpdateCanApply();
        PresetBox.SelectionChanged += PresetBox_SelectionChanged;
    }

    /// <summary>
    /// Shift+Enter inserts a newline at the caret; plain Enter is left to the control. Example:
    /// text "ab" with caret 1 becomes "a\nb" with caret 2. The caret is clamped so an out-of-range
    /// index cannot make Insert throw.
    /// </summary>
    private void TextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;

        var text = TextBox.Text ?? string.Empty;
        var caret = Math.Clamp(TextBox.CaretIndex, 0, text.Length);
        TextBox.Text = text.Insert(caret, "\n");
        TextBox.CaretIndex = caret + 1;
        e.Handled = true;
    }

    private void OnChanged()
    {
        if (_loading)
            return;

        UpdateCanApply();
        SchedulePreview();
    }

    /// <summary>
    /// Empty number boxes fall back to fixed defaults; opacity uses 60, which becomes 0.6 after
    /// dividing by 100. The size-mode and position indices are clamped to 0..4, so no selection
    /// (-1) maps to the first enum value. Margin index 1 means FixedPoint, and any other index
    /// means percent of the long side.
    /// </summary>
    private WatermarkSettings ReadSettings()
    {
        var settings = new WatermarkSettings
        {
            Kind = KindImageRadio.IsChecked == true
                ? WatermarkKind.Image
                : WatermarkKind.Text,
            Text = TextBox.Text ?? string.Empty,
            FontFamily = (FontBox.SelectedItem as string) ?? string.Empty,
            Bold = BoldCheck.IsChecked == true,
            Italic = ItalicCheck.IsChecked == true,
            Color = ColorBox.Text ?? string.Empty,
            Opacity = Number(OpacityBox, 60) / 100d,
            OuterGlow = new WatermarkGlow(
                OuterGlowCheck.IsChecked == true,
                OuterGlowColorBox.Text ?? string.Empty,
                Number(OuterGlowDistanceBox, 10)),
            InnerGlow = new WatermarkGlow(
                InnerGlowCheck.IsChecked == true,
                InnerGlowColorBox.Text ?? string.Empty,
                Number(InnerGlowDistanceBox, 10)),
            ImagePath = ImagePathBox.Text,
            SizeMode = (WatermarkSizeMode)Math.Clamp(SizeModeBox.SelectedIndex, 0, 4),
            Size = Number(SizeBox, 4),
            MarginMode = MarginModeBox.SelectedIndex == 1
                ? WatermarkMarginMode.FixedPoint
                : WatermarkMarginMode.PercentOfLongSide,
            Margin = Number(MarginBox, 0),
            Dpi = Number(DpiBox, 300),
            RotationDegrees = Number(RotationBox, 0),
            Position = (WatermarkPosition)Math.Clamp(PositionBox.SelectedIndex, 0, 4)
        };
        return settings.Normalized();
    }

    /// <summary>
    /// The folder text is used only in folder mode; otherwise DestinationFolder is null, which
    /// ApplyOutput maps back to the beside-source radio.
    /// </summary>
    private WatermarkOutputOptions ReadOutput()
    {
        var output = new WatermarkOutputOptions
        {
            DestinationFolder = OutputFolderRadio.IsChecked == true
                ? FolderBox.Text
                : null,
            Suffix = SuffixBox.Text ?? string.Empty
        };
        return output.Normalized();
    }

    /// <summary>
    /// NumericUpDown.Value is a nullable decimal; an empty box yields the fallback.
    /// </summary>
    private static double Number(NumericUpDown box, double fallback) =>
        box.Value is { } value ? (double)value : fallback;

    /// <summary>
    /// Settings are normalized before display. The finally block clears _loading even if a control
    /// setter throws, so later edits are not silently ignored.
    /// </summary>
    private void ApplySettings(WatermarkSettings settings, string? defaultFamily)
    {
        var value = settings.Normalized();
        _loading = true;
        try
        {
            KindImageRadio.IsChecked = value.Kind == WatermarkKind.Image;
            KindTextRadio.IsChecked = value.Kind != WatermarkKind.Image;
            TextBox.Text = value.Text;
            SelectFamily(value.FontFamily, defaultFamily);
            BoldCheck.IsChecked = value.Bold;
            ItalicCheck.IsChecked = value.Italic;
            ColorBox.Text = value.Color;
            // The fraction goes back to a rounded percent: 0.456 shows as 46, which ReadSettings
            // turns into 0.46.
            OpacityBox.Value = (decimal)Math.Round(value.Opacity * 100d);
            OuterGlowCheck.IsChecked = value.OuterGlow.Enabled;
            OuterGlowColorBox.Text = value.OuterGlow.Color;
            OuterGlowDistanceBox.Value = (decimal)value.OuterGlow.Distance;
            InnerGlowCheck.IsChecked = value.InnerGlow.Enabled;
            InnerGlowColorBox.Text = value.InnerGlow.Color;
            InnerGlowDistanceBox.Value = (decimal)value.InnerGlow.Distance;
            ImagePathBox.Text = value.ImagePath ?? string.Empty;
            // Enum values are used directly as combo indices, the same mapping ReadSettings
            // reverses, so the item order must match the enum order.
            SizeModeBox.SelectedIndex = (int)value.SizeMode;
            SizeBox.Value = (decimal)value.Size;
            MarginModeBox.SelectedIndex = value.MarginMode == WatermarkMarginMode.FixedPoint ? 1 : 0;
            MarginBox.Value = (decimal)value.Margin;
            DpiBox.Value = (decimal)value.Dpi;
            RotationBox.Value = (decimal)value.RotationDegrees;
            PositionBox.SelectedIndex = (int)value.Position;
            UpdateSwatch();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The requested family is tried first, then the default, then the first entry. The index stays
    /// -1 only when the list is empty. Example: "Foo" missing with default "Arial" at index 3
    /// selects 3.
    /// </summary>
    private void SelectFamily(string? family, string? defaultFamily)
    {
        var index = FindFamilyIndex(family);
        if (index < 0 && defaultFamily is not null)
            index = FindFamilyIndex(defaultFamily);
        FontBox.SelectedIndex = index < 0 && FontFamilies.Count > 0 ? 0 : index;
    }

    /// <summary>
    /// This runs in the constructor before WireChanges, so setting these controls triggers no Apply
    /// check; the constructor performs that check afterwards.
    /// </summary>
    private void ApplyOutput(WatermarkOutputOptions output)
    {
        var value = output.Normalized();
        OutputFolderRadio.IsChecked = value.DestinationFolder is not null;
        OutputBesideRadio.IsChecked = value.DestinationFolder is null;
        FolderBox.Text = value.DestinationFolder ?? string.Empty;
        SuffixBox.Text = value.Suffix;
    }

    private void UpdatePanels()
    {
        var image = KindImageRadio.IsChecked == true;
        TextPanel.IsVisible = !image;
        ImagePanel.IsVisible = image;
        // The DPI controls are shown only when margin mode index 1 (FixedPoint) is selected.
        var pixels = MarginModeBox.SelectedIndex == 1;
        DpiLabel.IsVisible = pixels;
        DpiBox.IsVisible = pixels;
        FolderPanel.IsVisible = OutputFolderRadio.IsChecked == true;
    }

    private void UpdateSwatch()
    {
        // Empty or unparsable color text gives a transparent swatch rather than an error.
        ColorSwatch = Color.TryParse(ColorBox.Text ?? string.Empty, out var color)
            ? new SolidColorBrush(color)
            : Brushes.Transparent;
    }

    /// <summary>
    /// Apply is enabled when all of these hold: the layer has content; an image layer's file
    /// exists; folder mode has a non-blank folder; at least one writable source exists; and a
    /// service is present. For example, image mode with a missing file keeps Apply disabled
    /// whatever the output settings are.
    /// </summary>
    private void UpdateCanApply()
    {
        var settings = ReadSettings();
        var output = ReadOutput();
        var layerReady = settings.HasContent &&
                         (settings.Kind != WatermarkKind.Image ||
                          File.Exists(settings.ImagePath));
        var outputReady = OutputFolderRadio.IsChecked != true ||
                          !string.IsNullOrWhiteSpace(output.DestinationFolder);
        ApplyButton.IsEnabled = layerReady && outputReady &&
                                _writableCount > 0 && _service is not null;
    }

    private void SchedulePreview()
    {
        if (_closed)
            return;

        // Cancelling the running render's token and restarting the timer collapses rapid edits
        // into one render.
        _previewCts?.Cancel();
        _previewTimer.Stop();
        _previewTimer.Start();
    }
}
