/*
 * Turns the analysis results into localized text and keeps the crop overlay placed over the
 * preview image. It also lets a held left click show the cropped preview, and saves a cropped copy
 * next to the source file, queuing that copy for catalog indexing when it sits inside the current
 * catalog folder. The overlay, the press-and-hold preview and the save path all read the same
 * `_previewBitmap` and `_cropSuggestion`. `_isCropPreviewHeld` decides whether the overlay is
 * drawn or hidden. The remaining helpers raise property-change notifications, resolve theme
 * brushes, show a modal message and look up strings with a fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Color = Avalonia.Media.Color;
using Avalonia.Platform;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.Formats;
using System.Buffers;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Path = System.IO.Path;

namespace SytaRio.App.Avalonia.Views;

public partial class ImageAnalysisWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns an empty string for a null suggestion. Ratios use "P0", so 0.25 shows as "25%".
    /// Megapixels use "0.#", so 12.0 shows as "12" and 12.34 as "12.3". The omitted and normal
    /// format keys receive the same five arguments in the same order, so their placeholders must
    /// line up.
    /// </summary>
    private static string FormatCropMetrics(VisualCropSuggestion? suggestion)
    {
        if (suggestion is null)
        {
            return string.Empty;
        }

        var estimatedPercent = suggestion.EstimatedCropPercent.ToString("P0", CultureInfo.CurrentCulture);
        var estimatedMp = suggestion.EstimatedResultMegapixels.ToString("0.#", CultureInfo.CurrentCulture);
        var minimumMp = suggestion.MinimumResultMegapixels.ToString("0.#", CultureInfo.CurrentCulture);
        var confidence = suggestion.Confidence.ToString("P0", CultureInfo.CurrentCulture);
        var aspect = suggestion.PreservesAspectRatio
            ? L("ImageAnalysisWindow_CropAspect_Preserved")
            : L("ImageAnalysisWindow_CropAspect_Variable");

        return L(
            suggestion.OmittedByConstraints ? "ImageAnalysisWindow_CropMetrics_Omitted_Format" : "ImageAnalysisWindow_CropMetrics_Format",
            estimatedPercent,
            aspect,
            estimatedMp,
            minimumMp,
            confidence);
    }

    /// <summary>
    /// A null suggestion or a blank reason yields an empty string rather than a format with an
    /// empty placeholder.
    /// </summary>
    private static string FormatCropReason(VisualCropSuggestion? suggestion)
    {
        if (suggestion is null || string.IsNullOrWhiteSpace(suggestion.Reason))
        {
            return string.Empty;
        }

        return L("ImageAnalysisWindow_CropReason_Format", suggestion.Reason);
    }

    /// <summary>
    /// Falls back to the plain label when there is no crop rectangle or it is empty. Past that
    /// check, a non-null `cropRect` can only come from a non-null suggestion, which is why
    /// `suggestion!` holds.
    /// </summary>
    private static string FormatCropOverlayLabel(VisualCropSuggestion? suggestion)
    {
        var cropRect = suggestion?.CropRect;
        if (cropRect is null || cropRect.IsEmpty)
        {
            return L("ImageAnalysisWindow_CropOverlay_Label");
        }

        return L(
            "ImageAnalysisWindow_CropOverlay_LabelWithPercent",
            suggestion!.EstimatedCropPercent.ToString("P0", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Any stage not listed, including future enum values, shows the Preparing text.
    /// </summary>
    private static string GetStageText(VisualAnalysisStage stage) => stage switch
    {
        VisualAnalysisStage.Preparing => L("ImageAnalysisWindow_Status_Preparing"),
        VisualAnalysisStage.DetectingSubjects => L("ImageAnalysisWindow_Status_DetectingSubjects"),
        VisualAnalysisStage.DetectingFaces => L("ImageAnalysisWindow_Status_DetectingFaces"),
        VisualAnalysisStage.AnalyzingSaliency => L("ImageAnalysisWindow_Status_AnalyzingSaliency"),
        VisualAnalysisStage.AnalyzingComposition => L("ImageAnalysisWindow_Status_AnalyzingComposition"),
        VisualAnalysisStage.AnalyzingFocus => L("ImageAnalysisWindow_Status_AnalyzingFocus"),
        VisualAnalysisStage.SuggestingCrop => L("ImageAnalysisWindow_Status_SuggestingCrop"),
        VisualAnalysisStage.DetectingEdgeArtifacts => L("ImageAnalysisWindow_Status_DetectingEdgeArtifacts"),
        VisualAnalysisStage.Saving => L("ImageAnalysisWindow_Status_Saving"),
        VisualAnalysisStage.Completed => L("ImageAnalysisWindow_Status_Completed"),
        _ => L("ImageAnalysisWindow_Status_Preparing")
    };

    /// <summary>
    /// Missing confidence, classification confidence or blur values are shown as "0%" instead of
    /// being left out. The nine arguments are positional and must match the placeholders of the
    /// format key.
    /// </summary>
    private static string FormatFocusSummary(VisualFocusSummary? summary)
    {
        if (summary is null)
        {
            return string.Empty;
        }

        var confidence = (summary.FocusConfidence ?? 0d).ToString("P0", CultureInfo.CurrentCulture);
        var classificationConfidence = (summary.ClassificationConfidence ?? 0d).ToString("P0", CultureInfo.CurrentCulture);
        var blur = (summary.BlurEstimate ?? 0d).ToString("P0", CultureInfo.CurrentCulture);
        var priorityDetected = summary.EyePriorityDetected
            ? L("ImageAnalysisWindow_FocusPriority_Yes")
            : L("ImageAnalysisWindow_FocusPriority_No");

        return L(
            "ImageAnalysisWindow_FocusSummary_Format",
            FormatFocusSceneType(summary.SceneType),
            FormatFocusTargetStrategy(summary.TargetStrategy),
            FormatFocusClassification(summary.Classification),
            summary.PriorityRegionLabel,
            priorityDetected,
            confidence,
            classificationConfidence,
            blur,
            summary.ClassificationReason);
    }

    /// <summary>
    /// Scene types without a dedicated string fall back to the Unknown label.
    /// </summary>
    private static string FormatFocusSceneType(VisualFocusSceneType sceneType) => sceneType switch
    {
        VisualFocusSceneType.Portrait => L("ImageAnalysisWindow_FocusScene_Portrait"),
        VisualFocusSceneType.Animal => L("ImageAnalysisWindow_FocusScene_Animal"),
        VisualFocusSceneType.Landscape => L("ImageAnalysisWindow_FocusScene_Landscape"),
        VisualFocusSceneType.Architecture => L("ImageAnalysisWindow_FocusScene_Architecture"),
        VisualFocusSceneType.SubjectObject => L("ImageAnalysisWindow_FocusScene_Object"),
        VisualFocusSceneType.Macro => L("ImageAnalysisWindow_FocusScene_Macro"),
        _ => L("ImageAnalysisWindow_FocusScene_Unknown")
    };

    /// <summary>
    /// Every strategy other than the three listed shows as scene-wide.
    /// </summary>
    private static string FormatFocusTargetStrategy(VisualFocusTargetStrategy strategy) => strategy switch
    {
        VisualFocusTargetStrategy.Eyes => L("ImageAnalysisWindow_FocusStrategy_Eyes"),
        VisualFocusTargetStrategy.DominantSubject => L("ImageAnalysisWindow_FocusStrategy_DominantSubject"),
        VisualFocusTargetStrategy.SaliencyRegion => L("ImageAnalysisWindow_FocusStrategy_SaliencyRegion"),
        _ => L("ImageAnalysisWindow_FocusStrategy_SceneWide")
    };

    /// <summary>
    /// Any classification not listed is reported as unable to determine.
    /// </summary>
    private static string FormatFocusClassification(FocusQualityClassification classification) => classification switch
    {
        FocusQualityClassification.Focused => L("ImageAnalysisWindow_FocusClass_Focused"),
        FocusQualityClassification.Borderline => L("ImageAnalysisWindow_FocusClass_Borderline"),
        FocusQualityClassification.OutOfFocus => L("ImageAnalysisWindow_FocusClass_OutOfFocus"),
        _ => L("ImageAnalysisWindow_FocusClass_UnableToDetermine")
    };

    /// <summary>
    /// The overlay position depends on the host bounds, so it is recomputed on every resize.
    /// </summary>
    private void PreviewHost_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateCropOverlay();
    }

    /// <summary>
    /// Only a left-button press starts the cropped preview, and a second press while one is held is
    /// ignored. If no crop bitmap can be built, the event is left unhandled and nothing changes.
    /// Capturing the pointer means a release outside the host still reaches the release or
    /// capture-lost handler, which restores the full image.
    /// </summary>
    private void PreviewHost_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PreviewHost).Properties.IsLeftButtonPressed || _isCropPreviewHeld)
        {
            return;
        }

        if (!TryCreatePreviewCropBitmap(out var croppedBitmap))
        {
            return;
        }

        _isCropPreviewHeld = true;
        e.Pointer.Capture(PreviewHost);
        PreviewImage.Source = croppedBitmap;
        OverlayCanvas.IsVisible = false;
        e.Handled = true;
    }

    /// <summary>
    /// Safe to call on every release, because the restore call returns early unless a preview is
    /// held.
    /// </summary>
    private void PreviewHost_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        RestoreFullPreviewImage();
        e.Handled = true;
    }

    private void PreviewHost_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        RestoreFullPreviewImage();
    }

    /// <summary>
    /// The placement matches an image fitted uniformly and centred in the host. For example, a host
    /// of 800x600 and a bitmap of 4000x2000 give scale = min(0.2, 0.3) = 0.2, a rendered size of
    /// 800x400 and offsetY = 100. A crop at X 0.25, Y 0.1, W 0.5, H 0.5 then lands at (200, 140)
    /// with size 400x200. Suggestions omitted by constraints are still drawn, because only the
    /// rectangle is checked here.
    /// </summary>
    private void UpdateCropOverlay()
    {
        if (_isCropPreviewHeld)
        {
            CropOverlayRect.IsVisible = false;
            CropOverlayBadge.IsVisible = false;
            return;
        }

        OverlayCanvas.IsVisible = true;
        var hostWidth = PreviewHost.Bounds.Width;
        var hostHeight = PreviewHost.Bounds.Height;
        var cropRect = _cropSuggestion?.CropRect;
        if (_previewBitmap is null || cropRect is null || cropRect.IsEmpty || hostWidth <= 0 || hostHeight <= 0)
        {
            CropOverlayRect.IsVisible = false;
            CropOverlayBadge.IsVisible = false;
            return;
        }

        var bitmapWidth = _previewBitmap.PixelSize.Width;
        var bitmapHeight = _previewBitmap.PixelSize.Height;
        if (bitmapWidth <= 0 || bitmapHeight <= 0)
        {
            return;
        }

        var scale = Math.Min(hostWidth / bitmapWidth, hostHeight / bitmapHeight);
        var renderedWidth = bitmapWidth * scale;
        var renderedHeight = bitmapHeight * scale;
        var offsetX = (hostWidth - renderedWidth) / 2d;
        var offsetY = (hostHeight - renderedHeight) / 2d;
        var x = offsetX + (cropRect.X * renderedWidth);
        var y = offsetY + (cropRect.Y * renderedHeight);
        var width = Math.Max(1d, cropRect.Width * renderedWidth);
        var height = Math.Max(1d, cropRect.Height * renderedHeight);

        CropOverlayRect.Width = width;
        CropOverlayRect.Height = height;
        Canvas.SetLeft(CropOverlayRect, x);
        Canvas.SetTop(CropOverlayRect, y);
        CropOverlayRect.IsVisible = true;

        Canvas.SetLeft(CropOverlayBadge, x);
        // The badge sits 34 units above the rectangle but never closer than 8 to the top, so a
        // crop touching the top edge keeps its label visible.
        Canvas.SetTop(CropOverlayBadge, Math.Max(8d, y - 34d));
        CropOverlayBadge.IsVisible = true;
    }

    /// <summary>
    /// `cropBitmap` is null whenever this returns false. Crops whose pixel width or height is 1 or
    /// less are rejected, so the held preview never shows a sliver.
    /// </summary>
    private bool TryCreatePreviewCropBitmap(out CroppedBitmap cropBitmap)
    {
        cropBitmap = null!;
        if (_previewBitmap is null || _cropSuggestion?.CropRect is not { IsEmpty: false } cropRect)
        {
            return false;
        }

        var sourceRect = ToPixelRect(cropRect, _previewBitmap.PixelSize.Width, _previewBitmap.PixelSize.Height);
        if (sourceRect.Width <= 1 || sourceRect.Height <= 1)
        {
            return false;
        }

        cropBitmap = new CroppedBitmap(_previewBitmap, sourceRect);
        return true;
    }

    /// <summary>
    /// Returns early when nothing is held, so the release and capture-lost handlers can both fire
    /// without side effects. The flag is cleared before `UpdateCropOverlay`, which would otherwise
    /// hide the overlay again.
    /// </summary>
    private void RestoreFullPreviewImage()
    {
        if (!_isCropPreviewHeld)
        {
            return;
        }

        _isCropPreviewHeld = false;
        PreviewImage.Source = _previewBitmap;
        OverlayCanvas.IsVisible = true;
        UpdateCropOverlay();
    }

    /// <summary>
    /// Stricter than the overlay check: a suggestion omitted by constraints counts as unusable even
    /// when it has a rectangle.
    /// </summary>
    private bool HasUsableCropSuggestion()
    {
        return _cropSuggestion is { OmittedByConstraints: false, CropRect: not null } &&
               !_cropSuggestion.CropRect.IsEmpty;
    }

    /// <summary>
    /// The output path is chosen before any decoding. Raw files are read through their embedded
    /// preview JPEG, then the thumbnail, and throw if neither yields bytes. They are always written
    /// as JPEG at quality 100. Orientation runs before the crop, so the normalized coordinates
    /// apply to the upright image.
    /// </summary>
    private async Task<string> SaveAutocropAsync(NormalizedRect cropRect, CancellationToken ct)
    {
        var isRaw = RawImageDecoder.IsRawFile(_filePath);
        var outputPath = BuildAutocropOutputPath(_filePath, isRaw);

        if (isRaw)
        {
            var previewBytes = RawImageDecoder.DecodePreviewJpeg(_filePath, null, 100)
                               ?? RawImageDecoder.DecodeThumbnailJpeg(_filePath, 4096, 100)
                               ?? throw new InvalidOperationException(L("ImageAnalysisWindow_Autocrop_RawDecodeFailed"));

            using var rawImage = RasterImage.Load(previewBytes);
            rawImage.Mutate(static context => context.AutoOrient());
            ApplyNormalizedCrop(rawImage, cropRect);
            await rawImage.SaveAsJpegAsync(outputPath, new JpegEncoder { Quality = 100 }, ct).ConfigureAwait(false);
            return outputPath;
        }

        // Non-raw files are decoded from a stream using the first frame with metadata kept,
        // cropped the same way, and then saved according to the output extension.
        await using var input = File.OpenRead(_filePath);
        using var image = await RasterImage.LoadAsync(CreateDecoderOptions(), input, ct).ConfigureAwait(false);
        image.Mutate(static context => context.AutoOrient());
        ApplyNormalizedCrop(image, cropRect);
        await SaveWithMaximumQualityAsync(image, outputPath, ct).ConfigureAwait(false);
        return outputPath;
    }

    /// <summary>
    /// Does nothing when there is no catalog or it has a blank folder. Otherwise it passes the
    /// single saved file, relative to the catalog folder, to the incremental scan.
    /// </summary>
    private void QueueAutocropForIndexing(string savedPath)
    {
        var currentCatalog = _catalogService.Current;
        if (currentCatalog is null || string.IsNullOrWhiteSpace(currentCatalog.FolderPath))
        {
            return;
        }

        if (!IsPathInsideFolder(savedPath, currentCatalog.FolderPath))
        {
            // When analyzing a file outside the current catalog, skip incremental indexing.
            return;
        }

        var relativePath = Path.GetRelativePath(currentCatalog.FolderPath, savedPath);
        _catalogService.StartIncrementalScan(currentCatalog.FolderPath, [relativePath]);
    }

    /// <summary>
    /// `FrameLimit` = 1 decodes only the first frame, and `SkipMetadata` = false keeps metadata in
    /// the decoded image.
    /// </summary>
    private static ImageDecodeOptions CreateDecoderOptions() => new()
    {
        RasterConfiguration = RasterConfiguration.Default,
        SkipMetadata = false,
        FrameLimit = 1
    };

    /// <summary>
    /// Uses the image's current size, which is the size after auto-orientation when called from
    /// `SaveAutocropAsync`.
    /// </summary>
    private static void ApplyNormalizedCrop(RasterImage image, NormalizedRect cropRect)
    {
        var cropAreaRect = ToImageSharpRect(cropRect, image.Width, image.Height);
        image.Mutate(context =>
        {
            context.Crop(cropAreaRect);
        });
    }

    /// <summary>
    /// The extension check ignores case, so ".JPG" also gets quality 100. Other extensions go
    /// through `SaveAsync` with no explicit encoder settings.
    /// </summary>
    private static async Task SaveWithMaximumQualityAsync(RasterImage image, string outputPath, CancellationToken ct)
    {
        var extension = Path.GetExtension(outputPath);
        if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            await image.SaveAsJpegAsync(outputPath, new JpegEncoder { Quality = 100 }, ct).ConfigureAwait(false);
            return;
        }

        await image.SaveAsync(outputPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For "photo.png" this tries "photo_autocrop.png", then "photo_autocrop_2.png" through
    /// "photo_autocrop_9999.png", and throws `IOException` once all of them exist. Raw sources, and
    /// sources without an extension, get ".jpg".
    /// </summary>
    private static string BuildAutocropOutputPath(string sourcePath, bool forceJpeg)
    {
        var directory = Path.GetDirectoryName(sourcePath) ?? throw new InvalidOperationException("The source image directory could not be resolved.");
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = forceJpeg ? ".jpg" : Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
        }

        var candidatePath = Path.Combine(directory, $"{fileNameWithoutExtension}_autocrop{extension}");
        if (!File.Exists(candidatePath))
        {
            return candidatePath;
        }

        for (var index = 2; index < 10000; index++)
        {
            candidatePath = Path.Combine(directory, $"{fileNameWithoutExtension}_autocrop_{index}{extension}");
            if (!File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new IOException("Could not generate a unique autocrop output file name.");
    }

    /// <summary>
    /// The left and top edges are floored and the right and bottom edges ceiled, so the crop grows
    /// outward to whole pixels. The clamps keep it inside the bitmap and at least 1 pixel in each
    /// direction. With a width of 1000, X 0.1234 and Right 0.5678 give left 123, right 568 and
    /// width 445. An X of 1 or more clamps to a single pixel at the last column.
    /// </summary>
    private static PixelRect ToPixelRect(NormalizedRect cropRect, int width, int height)
    {
        var left = Math.Clamp((int)Math.Floor(cropRect.X * width), 0, Math.Max(0, width - 1));
        var top = Math.Clamp((int)Math.Floor(cropRect.Y * height), 0, Math.Max(0, height - 1));
        var right = Math.Clamp((int)Math.Ceiling(cropRect.Right * width), left + 1, width);
        var bottom = Math.Clamp((int)Math.Ceiling(cropRect.Bottom * height), top + 1, height);
        return new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Uses the same arithmetic as `ToPixelRect`, so the held preview and the saved crop cover the
    /// same pixels when both images have the same size. Any change must be made in both methods.
    /// </summary>
    private static SytaRio.Services.Imaging.Rectangle ToImageSharpRect(NormalizedRect cropRect, int width, int height)
    {
        var left = Math.Clamp((int)Math.Floor(cropRect.X * width), 0, Math.Max(0, width - 1));
        var top = Math.Clamp((int)Math.Floor(cropRect.Y * height), 0, Math.Max(0, height - 1));
        var right = Math.Clamp((int)Math.Ceiling(cropRect.Right * width), left + 1, width);
        var bottom = Math.Clamp((int)Math.Ceiling(cropRect.Bottom * height), top + 1, height);
        return new SytaRio.Services.Imaging.Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Both paths are made absolute, and the folder always ends with exactly one separator. This
    /// keeps "C:\Photos2\a.jpg" from matching the folder "C:\Photos". The comparison ignores case.
    /// </summary>
    private static bool IsPathInsideFolder(string filePath, string folderPath)
    {
        var normalizedFilePath = Path.GetFullPath(filePath);
        var normalizedFolderPath = Path.GetFullPath(folderPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return normalizedFilePath.StartsWith(normalizedFolderPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the field directly and then raises the full list of state notifications, so bindings
    /// re-read every derived value.
    /// </summary>
    private void SetBusy(bool value)
    {
        _isBusy = value;
        RaiseStateProperties();
    }

    /// <summary>
    /// Raises a notification for each listed name even when its value is unchanged. A property that
    /// must refresh with these state changes needs to be listed here.
    /// </summary>
    private void RaiseStateProperties()
    {
        OnPropertyChanged(nameof(IsLoadingVisible));
        OnPropertyChanged(nameof(IsErrorVisible));
        OnPropertyChanged(nameof(IsReportVisible));
        OnPropertyChanged(nameof(HasNoSubjects));
        OnPropertyChanged(nameof(HasNoComposition));
        OnPropertyChanged(nameof(HasNoFocus));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(CanAutocrop));
        OnPropertyChanged(nameof(AutocropButtonText));
        OnPropertyChanged(nameof(CanTrimEdges));
        OnPropertyChanged(nameof(TrimEdgesButtonText));
    }

    /// <summary>
    /// Uses the fallback colour when there is no application, when the key is missing for the
    /// current theme variant, or when the resource is not an `IBrush`.
    /// </summary>
    internal static IBrush ResolveBrush(string key, Color fallback)
    {
        if (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true)
        {
            return value as IBrush ?? new SolidColorBrush(fallback);
        }

        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Assigns and notifies only when the default equality comparer sees a change.
    /// `CallerMemberName` supplies the calling property's name.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// `dialog` is captured before it is assigned, but the click handler can only run after the
    /// window exists, so `dialog!` holds. The button is both default and cancel, so Enter and
    /// Escape each close it. The width is fixed and the height follows the content. The task
    /// finishes when the modal window closes.
    /// </summary>
    private async Task ShowInfoAsync(string title, string message)
    {
        Window? dialog = null;
        var okButton = new Button
        {
            Content = L("Common_Ok"),
            MinWidth = 96,
            Padding = new Thickness(14, 6),
            IsDefault = true,
            IsCancel = true
        };

        okButton.Click += (_, _) => dialog!.Close();

        dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = ResolveBrush("AppWindowBackgroundBrush", Color.FromRgb(35, 35, 38)),
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { okButton }
                    }
                }
            }
        };

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The localizer returning the key itself is treated as a missing translation. In that case the
    /// `Strings` table's entry is used if it has one; otherwise the localizer's result, possibly
    /// the bare key, is returned.
    /// </summary>
    private static string L(string key)
    {
        var localized = Localizer.Instance[key];
        return !string.Equals(localized, key, StringComparison.Ordinal) || !Strings.TryGetValue(key, out var fallback)
            ? localized
            : fallback;
    }

    /// <summary>
    /// Resolves the format string through the single-key overload and then formats it with the
    /// localizer's current culture.
    /// </summary>
    private static string L(string key, params object[] args)
        => string.Format(Localizer.Instance.CurrentCulture, L(key), args);
}
