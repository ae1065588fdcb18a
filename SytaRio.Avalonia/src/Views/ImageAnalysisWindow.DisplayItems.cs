/*
 * Builds the display items for the image analysis window and writes images to disk. Subject
 * records are shown through a card template built in code, whose text binds to DisplaySubject
 * properties and whose colors bind to application resources through BindResource. Observations are
 * wrapped with brushes chosen by severity. SaveImageAsync holds the file access lock from
 * CatalogWorkAccess for the whole write and picks the encoder from the output extension.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Color = Avalonia.Media.Color;
using SytaRio.AI;
using SytaRio.AI.Abstractions;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.Formats.Webp;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SytaRio.App.Avalonia.Views;

public partial class ImageAnalysisWindow : Window, INotifyPropertyChanged
{
    public sealed record DisplaySubject(string Title, string Detail, string ConfidenceText);

    public sealed class DisplayObservation
    {
        private DisplayObservation(VisualObservation observation)
        {
            Message = observation.Message;
            // Safety observations get fixed red brushes instead of theme resources; the background
            // uses alpha 51 of 255, about 20% opacity. Every other severity asks ResolveBrush for
            // a theme resource key and passes a dark color along with it.
            if (observation.Severity == VisualObservationSeverity.Safety)
            {
                BackgroundBrush = new SolidColorBrush(Color.FromArgb(51, 185, 28, 28));
                BorderBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
            else
            {
                BackgroundBrush = ResolveBrush("AppSurfaceBackgroundBrush", Color.FromRgb(42, 42, 46));
                BorderBrush = ResolveBrush("AppBorderBrush", Color.FromRgb(72, 72, 79));
            }
        }

        public string Message { get; }

        public IBrush BackgroundBrush { get; }

        public IBrush BorderBrush { get; }

        /// <summary>
        /// Callers create wrappers through this factory, because the constructor is private.
        /// </summary>
        public static DisplayObservation From(VisualObservation observation) => new(observation);
    }

    /// <summary>
    /// The builder ignores both arguments, so every item gets a fresh card. Item values reach the
    /// card only through the bindings to its DataContext.
    /// </summary>
    private static FuncDataTemplate<DisplaySubject> SubjectTemplate { get; } = new((_, _) => BuildSubjectCard());

    private static Control BuildSubjectCard()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(DisplaySubject.Title)));

        var detail = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        BindResource(detail, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(DisplaySubject.Detail)));

        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(detail);

        var confidence = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindResource(confidence, TextBlock.ForegroundProperty, "AppControlForegroundBrush");
        confidence.Bind(TextBlock.TextProperty, new Binding(nameof(DisplaySubject.ConfidenceText)));

        var badge = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Top,
            Child = confidence
        };
        // The badge sits in the Auto column and the text stack in the star column. Long detail
        // text then uses the remaining width while the badge keeps its natural size at the right.
        Grid.SetColumn(badge, 1);
        BindResource(badge, Border.BackgroundProperty, "AppSelectionBrush");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        layout.Children.Add(text);
        layout.Children.Add(badge);

        var card = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = layout
        };
        BindResource(card, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(card, Border.BorderBrushProperty, "AppBorderBrush");
        return card;
    }

    /// <summary>
    /// Binding to the resource observable lets the value follow the control's resource lookup. It
    /// resolves once the control is in a tree and updates when the resource changes, such as on a
    /// theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static async Task SaveImageAsync(RasterImage image, string outputPath, CancellationToken ct)
    {
        // The lock is taken before any bytes are written. await using releases it even if encoding
        // fails or is cancelled.
        await using (await CatalogWorkAccess.AcquireFilesAsync([outputPath], ct).ConfigureAwait(false))
        {
            var extension = Path.GetExtension(outputPath);
            // The comparisons ignore case, so "photo.JPG" takes this branch and is encoded at JPEG
            // quality 100.
            if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                await image.SaveAsJpegAsync(outputPath, new JpegEncoder { Quality = 100 }, ct).ConfigureAwait(false);
            }
            else if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                await image.SaveAsPngAsync(outputPath, new PngEncoder(), ct).ConfigureAwait(false);
            }
            else if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            {
                // WebP output is lossy at maximum quality with metadata kept, not lossless.
                var encoder = new WebpEncoder
                {
                    FileFormat = WebpFileFormatType.Lossy,
                    Quality = 100,
                    Method = WebpEncodingMethod.BestQuality,
                    SkipMetadata = false
                };
                await image.SaveAsWebpAsync(outputPath, encoder, ct).ConfigureAwait(false);
            }
            else
            {
                // Any other extension goes to the generic SaveAsync without a chosen encoder.
                await image.SaveAsync(outputPath, ct).ConfigureAwait(false);
            }
        }
    }
}
