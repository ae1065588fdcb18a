/*
 * Hosts a watermark window that opens from an in-memory bitmap or a file path, builds a
 * WatermarkState from it, and keeps a live preview and the parameter controls in step with that
 * state. Edits go through OnEdited, which invalidates the preview, syncs the preset choice and
 * refreshes the kind panels or unit labels as needed. The footer reads the shared AppSettings
 * output rules, and Apply saves them and exposes OutputDir and OutputSuffix to the caller. Color
 * preview brushes are announced through the class's own PropertyChanged event, since the window is
 * its own DataContext.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core;
using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// 水印对话框：用文字或图片水印叠加图像内容，带预览；参数支持预设。
/// </summary>
public partial class WatermarkDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// 从位图打开：用当前水印参数渲染预览。
    /// </summary>
    public WatermarkDialog(WriteableBitmap source)
    {
        // The window is its own binding source, so bindings in the view resolve against this
        // instance's properties.
        DataContext = this;
        InitializeComponent();
        ApplyFooter();
        FillFonts();
        FillPresets();
        _state = WatermarkState.FromSource(source);
        ImagePath = _state.ImagePath;
        // These calls come after _state is assigned because each reads it; FitControlColorBoxes
        // uses the three color hex values.
        RefreshPreview();
        UpdateKindUi();
        FitControlColorBoxes();
    }

    /// <summary>
    /// 供文件列表进入：打开指定文件应用水印。
    /// </summary>
    public WatermarkDialog(string path)
    {
        DataContext = this;
        InitializeComponent();
        ApplyFooter();
        FillFonts();
        FillPresets();
        _state = WatermarkState.FromPath(path);
        // Unlike the bitmap constructor, ImagePath is taken from the argument rather than from the
        // new state.
        ImagePath = path;
        RefreshPreview();
        UpdateKindUi();
        FitControlColorBoxes();
    }

    /// <summary> 确定结果：输出文件夹。 </summary>
    public string OutputDir { get; private set; } = "";

    /// <summary> 确定结果：输出后缀。 </summary>
    public string OutputSuffix { get; private set; } = "";

    /// <inheritdoc />
    public new event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the class's own PropertyChanged, which hides the one inherited from Window; the brush
    /// properties rely on it to refresh.
    /// </summary>
    private void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    private void ApplyFooter()
    {
        // 与滤镜对话框共用同一设置，保持全程序输出规则一致。
        var settings = App.Services?.GetService<AppSettings>() ?? new AppSettings();
        foreach (RadioButton rb in new[] { OutputBesideRadio, OutputFolderRadio })
        {
            // A radio's Content is replaced only when it is a string and Tr.T returns a value for
            // it; otherwise the original content stays as the shown text.
            if (rb.Content is string key && Tr.T(key) is { } text)
                rb.Content = text;
        }

        OutputBesideRadio.IsChecked = settings.OutputBesideOriginal;
        OutputFolderRadio.IsChecked = !settings.OutputBesideOriginal;
        // An empty saved folder falls back to the default output directory derived from the image
        // path.
        FolderBox.Text = settings.OutputFolder.Length > 0
            ? settings.OutputFolder
            : Results.DefaultOutputDir(_state.ImagePath);
        SuffixBox.Text = settings.OutputSuffix;
        UpdateFooterUi();
    }

    private void UpdateFooterUi()
    {
        FolderPanel.IsVisible = OutputFolderRadio.IsChecked == true;
        // The folder panel takes the Apply button's enabled state as it is at the moment of this
        // call.
        FolderPanel.IsEnabled = ApplyButton.IsEnabled;
    }

    private void OnOutputModeChanged(object? sender, RoutedEventArgs e) => UpdateFooterUi();

    // ---- 图片 ----------------------------------------------------------

    /// <summary>
    /// 选择水印图片；清空则不再绘制图片水印。
    /// </summary>
    private async void BrowseImage_Click(object? sender, RoutedEventArgs e)
    {
        var path = await BrowseFile(PathPlaceholders.OpenImageFileTypes);
        // A null path leaves the state, ImagePath and preview unchanged.
        if (path == null) return;
        _state.ImagePath = path;
        ImagePath = path;
        RefreshPreview();
    }

    /// <summary>
    /// 水印类型切换：文字 ⇄ 图片。
    /// </summary>
    private void OnKindChanged(object? sender, RoutedEventArgs e)
    {
        _state.IsImage = KindImageRadio.IsChecked == true;
        UpdateKindUi();
        RefreshPreview();
    }

    /// <summary>
    /// 按水印类型显示对应控件与默认尺寸。
    /// </summary>
    private void UpdateKindUi()
    {
        TextPanel.IsVisible = !_state.IsImage;
        ImagePanel.IsVisible = _state.IsImage;
        // Passing true with marginMode left false refreshes only the size labels for the current
        // size unit.
        FillsPixelDefaults(true);
    }

    // ---- 参数与预设 -----------------------------------------------------

    /// <summary>
    /// 颜色框旁的预览画刷。
    /// </summary>
    public global::Avalonia.Media.IBrush? ColorPreviewBrush =>
        _state.ColorHex.Length == 9 ? PreviewBrush(_state.ColorHex, _state.Opacity / 100) : null;

    /// <summary>
    /// Unlike ColorPreviewBrush, the glow brushes apply no length check to their hex value and
    /// always call PreviewBrush, with the opacity divided by 100.
    /// </summary>
    public global::Avalonia.Media.IBrush? OuterGlowColorPreviewBrush =>
        PreviewBrush(_state.OuterGlowColorHex, _state.OuterGlowOpacity / 100);

    public global::Avalonia.Media.IBrush? InnerGlowColorPreviewBrush =>
        PreviewBrush(_state.InnerGlowColorHex, _state.InnerGlowOpacity / 100);

    /// <summary>
    /// 水印参数卡控件随暗色主题自适应。
    /// </summary>
    private void FitControlColorBoxes()
    {
        var fitter = App.Services?.GetService<ThemeColorFitter>();
        // Without a registered fitter the color boxes are left as they are.
        if (fitter == null) return;
        // Each of the three boxes is fitted to the theme only when the fitter does not treat its
        // hex as custom.
        foreach (
            var (box, hex) in new[]
            {
                (ColorBox, _state.ColorHex), (OuterGlowColorBox, _state.OuterGlowColorHex),
                (InnerGlowColorBox, _state.InnerGlowColorHex)
            })
            if (!fitter.IsCustomHex(hex))
                fitter.Fit(box, hex);
    }

    /// <summary>
    /// 填充字体列表。
    /// </summary>
    private void FillFonts()
    {
        FontBox.ItemsSource = Fonts.Select(Bk.Name).ToList();
    }

    private void OnEdited(string name)
    {
        // Every edit first invalidates the preview and re-syncs the preset selection, then does
        // the extra work tied to the edited property name.
        InvalidatePreview();
        SyncPresetState();
        // A position change refreshes labels with both flags false; a SizeMode or MarginMode
        // change sets only the matching flag.
        if (name == nameof(WatermarkState.ImagePath)) ImagePath = _state.ImagePath;
        else if (name == nameof(WatermarkState.IsImage)) UpdateKindUi();
        else if (name == nameof(WatermarkState.PositionIndex))
            FillsPixelDefaults(false, sizeModeIndex: null);
        else if (name == nameof(WatermarkState.SizeMode) || name == nameof(WatermarkState.MarginMode))
            FillsPixelDefaults(sizeMode: name == nameof(WatermarkState.SizeMode),
                marginMode: name == nameof(WatermarkState.MarginMode));
    }

    /// <summary>
    /// 选择颜色框时仅更新框背景。
    /// </summary>
    private void ColorBoxText_PropertyChanged(
        object? sender, global::Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // Ignores changes before the template is applied, changes to anything but Text, and
        // non-string values.
        if (Template == null || e.Property.Name != nameof(TextBox.Text) || e.NewValue is not string hex) return;
        if (sender is TextBox tb)
        {
            // Maps the sending box's name to its preview-brush property and announces that change;
            // boxes with other names are ignored.
            switch (tb.Name)
            {
                case "ColorBox":
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ColorPreviewBrush)));
                    break;
                case "OuterGlowColorBox":
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(OuterGlowColorPreviewBrush)));
                    break;
                case "InnerGlowColorBox":
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(InnerGlowColorPreviewBrush)));
                    break;
                default:
                    break;
            }
        }
    }

    // ---- 预览 ----------------------------------------------------------

    public void Dispose() => Cleanup(ref _state);

    /// <summary>
    /// 确定：保存输出位置与后缀设置并返回结果。
    /// </summary>
    private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var settings = App.Services?.GetService<AppSettings>() ?? new AppSettings();
            // The folder is read and checked only when the dialog came from a file and folder
            // output is chosen; otherwise the previously saved folder is kept and returned as
            // OutputDir.
            if (_state.FromFile && OutputFolderRadio.IsChecked == true)
            {
                var dir = FolderBox.Text?.Trim() ?? "";
                if (dir.Length == 0)
                {
                    ShowError(Tr.T("Msg_OutputDirRequired"));
                    // Returning here still runs the finally block, so the busy state is cleared
                    // without setting DialogResult.
                    return;
                }

                settings.OutputFolder = dir;
            }

            settings.OutputBesideOriginal = OutputBesideRadio.IsChecked == true;
            settings.OutputSuffix = SuffixBox.Text ?? "";
            settings.Save();
            OutputDir = settings.OutputFolder;
            OutputSuffix = settings.OutputSuffix;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            ShowError(Tr.T("Msg_MaskCancelled"));
        }
        catch (Exception ex)
        {
            ShowError(string.Format(Tr.T("Msg_WatermarkFailed"), ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close();
    private void TitleBar_PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e) => BeginMoveDrag(e);

    private void FillsPixelDefaults(bool sizeMode, bool marginMode = false, int? sizeModeIndex = null)
    {
        // Size and margin labels are refreshed separately, each with its own unit and flag.
        SetOffsetLabels(SizeMode, sizeMode, SizeBox, DpiBox);
        SetOffsetLabels(MarginMode, marginMode, MarginBox, DpiBox);
    }

    /// <summary>
    /// 按单位把数值换算成像素。
    /// </summary>
    private double OffsetToPixels(double value, bool sizeMode)
    {
        // Values in any unit other than millimetres are returned unchanged as pixels.
        if ((sizeMode ? SizeMode : MarginMode) != Bk.D("Defs_UnitMillimeter")) return value;
        // Millimetres convert as value × DPI / MmPerInch, with DPI from DpiBox or 300 through
        // ValueOr; for example 10 mm at 300 DPI gives 3000 / MmPerInch pixels.
        return value * DpiBox.ValueOr(300) / MmPerInch;
    }

    /// <summary>
    /// Thin wrappers that pick the size or the margin unit for the conversion.
    /// </summary>
    private double SizeToPixels(double value) => OffsetToPixels(value, true);
    private double MarginToPixels(double value) => OffsetToPixels(value, false);
}
