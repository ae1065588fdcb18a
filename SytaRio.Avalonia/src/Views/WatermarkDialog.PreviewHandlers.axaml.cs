/*
 * Event handlers and the live-preview pipeline of the watermark dialog. Handlers for the settings
 * controls call OnChanged, handlers for the output controls call UpdateCanApply, and picking a
 * preset loads its settings into the controls and schedules a preview. RenderPreviewAsync runs at
 * most one render loop at a time, coordinating through the shared _previewRunning and
 * _previewPending flags and a fresh CancellationTokenSource for each pass. ShowPreview swaps in
 * each result bitmap and disposes the old one. The _closed flag stops both rendering and painting
 * once the window is gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>Watermark settings with a live preview.</summary>
public partial class WatermarkDialog : Window, INotifyPropertyChanged
{

    /// <summary>
    /// Renders the preview, superseding a render already under way.
    ///
    /// Renders are serialised rather than overlapped; a request that arrives while one is running waits for it to
    /// return and then renders once more, for the settings as they stand then.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        // Once the window has closed, no new render starts. The loop's while condition checks the
        // same flag, so any pending request is also dropped.
        if (_closed)
        {
            return;
        }

        // A call that arrives during a running render only sets the flag. The running loop sees it
        // in its while condition and makes one more pass, so several quick edits collapse into a
        // single extra render.
        if (_previewRunning)
        {
            _previewPending = true;
            return;
        }

        _previewRunning = true;
        try
        {
            do
            {
                // The flag is cleared before the settings are read, so an edit made during this
                // pass's await sets it again and forces another pass.
                _previewPending = false;

                // The previous pass has already returned by this point, so its token source can be
                // disposed before each pass gets its own.
                _previewCts?.Dispose();
                _previewCts = new CancellationTokenSource();
                var ct = _previewCts.Token;

                var settings = ReadSettings();
                // If the service or source is missing, the settings have no content, or an image
                // watermark points at a missing file, a placeholder is shown instead of calling
                // the engine.
                if (_service is null || _previewSource is null || !settings.HasContent
                    || (settings.Kind == WatermarkKind.Image && !File.Exists(settings.ImagePath)))
                {
                    ShowPreview(null, Localizer.Tr("WatermarkDialog_Preview_NoContent"));
                    // In a do-while, continue jumps to the condition, so a pending edit still gets
                    // its pass.
                    continue;
                }

                PreviewStatus.Text = Localizer.Tr("WatermarkDialog_Preview_Rendering");
                // The source is captured so the status text and the log name the file that was
                // actually rendered, even if _previewSource changes during the await.
                var source = _previewSource;
                try
                {
                    // Task.Run moves the service call off the calling context. The same token
                    // cancels the queued task and is passed to the service, and PreviewMaxEdge
                    // bounds the preview size.
                    var preview = await Task.Run(() => _service.RenderPreviewAsync(source, settings, PreviewMaxEdge, ct), ct);
                    // An overtaken result is dropped before any bitmap is created, so there is
                    // nothing to dispose. The next pass, if there is one, paints instead.
                    if (Overtaken(ct))
                    {
                        continue;
                    }

                    // The bitmap's ownership passes to ShowPreview, which either keeps it as the
                    // current preview or disposes it.
                    using var stream = new MemoryStream(preview.Png);
                    var bitmap = new Bitmap(stream);
                    ShowPreview(bitmap, Localizer.TrFormat("WatermarkDialog_Preview_Format", System.IO.Path.GetFileName(source), _writableCount));
                }
                catch (OperationCanceledException)
                {
                    // Superseded by a later edit, or the window is closing — the newer render will paint.
                }
                catch (WatermarkException ex)
                {
                    // Typed engine failures already carry a user-facing message.
                    if (!Overtaken(ct))
                    {
                        ShowPreview(null, WatermarkFailureText.Describe(ex));
                    }
                }
                catch (Exception ex)
                {
                    // Unexpected failures are logged even when overtaken, but their message is
                    // shown only if this render is still current.
                    Serilog.Log.Warning(ex, "Watermark preview failed for {Source}", source);
                    if (!Overtaken(ct))
                    {
                        ShowPreview(null, Localizer.TrFormat("WatermarkDialog_Preview_FailedFormat", ex.Message));
                    }
                }
            } while (_previewPending && !_closed);
        }
        finally
        {
            // Resetting the flag in finally lets a later call start a new loop even if something
            // outside the catches throws, such as ShowPreview.
            _previewRunning = false;
        }
    }

    /// <summary>True when a newer render should replace this one's result — the window closing counts as much as an edit.</summary>
    private bool Overtaken(CancellationToken ct) => _closed || _previewPending || ct.IsCancellationRequested;

    /// <summary>
    /// ShowPreview takes ownership of the bitmap: it either holds it as the displayed preview or
    /// disposes it.
    /// </summary>
    private void ShowPreview(Bitmap? bitmap, string status)
    {
        if (_closed)
        {
            // The window left the screen while the render was returning — nothing will ever paint this bitmap.
            bitmap?.Dispose();
            return;
        }

        // The old bitmap is disposed only after the Image control points at the new one, so the
        // control never holds a disposed bitmap.
        var previous = _previewBitmap;
        _previewBitmap = bitmap;
        PreviewImage.Source = bitmap;
        previous?.Dispose();
        PreviewStatus.Text = status;
    }

    private void PresetBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The delete button follows the selection alone, even while _loading is set.
        DeletePresetButton.IsEnabled = PresetBox.SelectedIndex >= 0;
        // _loading suppresses preset application. The upper bound check covers a selection that is
        // out of step with _presets.
        if (_loading || PresetBox.SelectedIndex < 0 || PresetBox.SelectedIndex >= _presets.Count)
        {
            return;
        }

        var preset = _presets[PresetBox.SelectedIndex];
        PresetNameBox.Text = preset.Name;

        // Loading a preset replaces the chosen controls and outputs — the visible result must follow rather than keep
        // showing the previously edited settings.
        ApplySettings(preset.Settings, _defaultFamily);
        UpdatePanels();
        UpdateCanApply();
        SchedulePreview();

        // Clears any earlier preset message.
        ShowPresetStatus(null);
    }

    private void ShowPresetStatus(string? message)
    {
        PresetStatus.Text = message ?? string.Empty;
        // A null or empty message hides the label rather than leaving an empty line.
        PresetStatus.IsVisible = !string.IsNullOrEmpty(message);
    }

    private async void BrowseImage_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.Tr("WatermarkDialog_ImageFile"),
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new(Localizer.Tr("WatermarkDialog_Png_Filter"))
                {
                    Patterns = new List<string> { "*.png" }
                }
            }
        });
        // A cancelled picker returns an empty list, and TryGetLocalPath can return null for
        // non-local storage. In either case the box is left unchanged.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (!string.IsNullOrEmpty(path))
        {
            ImagePathBox.Text = path;
        }
    }

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Tr("WatermarkDialog_ChooseFolder"),
            AllowMultiple = false
        });
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (!string.IsNullOrEmpty(path))
        {
            FolderBox.Text = path;
            // Picking a folder also selects folder output, so the chosen folder takes effect
            // without a second click.
            OutputFolderRadio.IsChecked = true;
        }
    }

    private void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Checked again so a result is built only while UpdateCanApply has left the button
        // enabled.
        if (!ApplyButton.IsEnabled)
        {
            return;
        }
        // The result is stored on the dialog and also passed to Close, so a caller awaiting the
        // dialog receives it.
        Result = new WatermarkDialogResult(ReadSettings(), ReadOutput());
        Close(Result);
    }

    /// <summary>
    /// Closes without passing a result.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling member's name when none is given.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void KindTextRadio_Changed(object? sender, RoutedEventArgs e)
    {
        // Panels are switched before OnChanged runs, so the visible controls match the chosen
        // kind.
        UpdatePanels();
        OnChanged();
    }

    private void KindImageRadio_Changed(object? sender, RoutedEventArgs e)
    {
        UpdatePanels();
        OnChanged();
    }

    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e) => OnChanged();

    private void FontBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => OnChanged();

    private void BoldCheck_Changed(object? sender, RoutedEventArgs e) => OnChanged();

    private void ItalicCheck_Changed(object? sender, RoutedEventArgs e) => OnChanged();

    private void ColorBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateSwatch();
        OnChanged();
    }

    private void OpacityBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void OuterGlowCheck_Changed(object? sender, RoutedEventArgs e) => OnChanged();

    private void OuterGlowColorBox_TextChanged(object? sender, TextChangedEventArgs e) => OnChanged();

    private void OuterGlowDistanceBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void InnerGlowCheck_Changed(object? sender, RoutedEventArgs e) => OnChanged();

    private void InnerGlowColorBox_TextChanged(object? sender, TextChangedEventArgs e) => OnChanged();

    private void InnerGlowDistanceBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void ImagePathBox_TextChanged(object? sender, TextChangedEventArgs e) => OnChanged();

    private void SizeBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void SizeModeBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => OnChanged();

    private void MarginBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    /// <summary>
    /// The margin mode changes which panels are visible, as well as the settings.
    /// </summary>
    private void MarginModeBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdatePanels();
        OnChanged();
    }

    private void DpiBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void RotationBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => OnChanged();

    private void PositionBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => OnChanged();

    /// <summary>
    /// The output choice does not affect the rendered image, so these handlers refresh only the
    /// panels and the Apply state, not the preview.
    /// </summary>
    private void OutputBesideRadio_Changed(object? sender, RoutedEventArgs e)
    {
        UpdatePanels();
        UpdateCanApply();
    }

    private void OutputFolderRadio_Changed(object? sender, RoutedEventArgs e)
    {
        UpdatePanels();
        UpdateCanApply();
    }

    private void FolderBox_TextChanged(object? sender, TextChangedEventArgs e) => UpdateCanApply();

    private void SuffixBox_TextChanged(object? sender, TextChangedEventArgs e) => UpdateCanApply();

    /// <summary>The index of the family named by <paramref name="name"/>, or -1.</summary>
    private int FindFamilyIndex(string name)
    {
        // Case-insensitive linear search. The first matching family wins.
        for (int i = 0; i < FontFamilies.Count; i++)
        {
            if (string.Equals(FontFamilies[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }
}
