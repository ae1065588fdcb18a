using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Watermark;

/// <summary>
/// Stamps a text or PNG watermark onto JPEG, PNG and WebP files and renders previews of
/// the result. Each result is written to a temporary file first and then moved to a name
/// that collides with no existing file and no source of the batch; the EXIF of the
/// source is carried over where it can be.
/// </summary>
public sealed partial class WatermarkService : IWatermarkService
{
    internal const int JpegQuality = 100;

    private readonly ILogger<WatermarkService> _logger;

    public WatermarkService(ILogger<WatermarkService> logger) => _logger = logger;

    /// <summary>Whether the file's type is one this service can stamp: JPEG, PNG or WebP.</summary>
    public bool IsSupportedSource(string filePath) => SupportedExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>
    /// The message <see cref="Refuse"/> gives for the file; null when the file is
    /// supported and present.
    /// </summary>
    public string DescribeUnsupportedSource(string filePath) => Refuse(filePath).Message;

    /// <summary>
    /// Decides whether a source can be stamped, and if not, why: a missing file, a TIFF,
    /// a file without extension or any other unsupported type.</summary>
    internal static (WatermarkFailureKind Kind, string? Message) Refuse(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        if (SupportedExtensions.Contains(extension))
            return File.Exists(filePath)
                ? (WatermarkFailureKind.Written, null)
                : (WatermarkFailureKind.SourceMissing, "The file is no longer there.");
        if (TiffExtensions.Contains(extension))
            return (WatermarkFailureKind.UnsupportedTiff,
                "TIFF is not supported yet: it cannot be re-written without losing bit depth or metadata.");
        // A path like "photo" has an empty extension and gets its own message rather than a blank
        // type name.
        return extension.Length == 0
            ? (WatermarkFailureKind.UnsupportedFormat, "The file has no extension; JPEG, PNG and WebP are supported.")
            : (WatermarkFailureKind.UnsupportedFormat,
                $"{extension.TrimStart('.').ToUpperInvariant()} files are not supported; JPEG, PNG and WebP are.");
    }

    public async Task<WatermarkBatchResult> ApplyAsync(IReadOnlyList<string> sourcePaths,
        WatermarkSettings settings, WatermarkOutputOptions output,
        IProgress<WatermarkProgress>? progress = null, CancellationToken ct = default)
    {
        WatermarkSettings normalized = ValidateSettings(settings);
        WatermarkOutputOptions options = output.Normalized();
        // The folders written to are reserved for the whole run: the destination folder,
        // or each source's own folder when no destination is given. Released on every
        // exit, a cancellation included.
        await using IAsyncDisposable outputAccess = await CatalogWorkAccess.AcquireFoldersAsync(
            options.DestinationFolder is not null
                ? [Path.GetFullPath(options.DestinationFolder)]
                : sourcePaths.Select(path => Path.GetDirectoryName(Path.GetFullPath(path))!)
                    .Distinct().ToArray(), ct).ConfigureAwait(false);
        // Created only for an explicit destination; a source's own folder already exists.
        if (options.DestinationFolder is not null) Directory.CreateDirectory(options.DestinationFolder);
        // The refusal decision is pure, so it is taken once, up front.
        List<(WatermarkFailureKind Kind, string? Message)> refusals = sourcePaths.Select(Refuse).ToList();
        // The sources are reserved by their full paths, so no result can take the name
        // of a file the batch still has to read.
        HashSet<string> reserved = new(StringComparer.FromComparison(FolderPaths.Comparison));
        foreach (string path in sourcePaths) reserved.Add(FullPathOrSelf(path));
        List<WatermarkFileResult> results = new(sourcePaths.Count);
        for (int i = 0; i < sourcePaths.Count; i++)
        {
            // Checked between files, so a cancelled run stops before opening the next source.
            ct.ThrowIfCancellationRequested();
            string source = sourcePaths[i];
            // The index is zero-based and counts files already handled, so the first report is 0
            // of n.
            progress?.Report(new(WatermarkPhase.Stamping, i, sourcePaths.Count, source));
            (WatermarkFailureKind kind, string? message) = refusals[i];
            if (kind != WatermarkFailureKind.Written)
                results.Add(new(source, null, message, kind, null));
            else
            {
                try
                {
                    string path = await ApplyOneAsync(source, normalized, options, reserved, ct).ConfigureAwait(false);
                    results.Add(new WatermarkFileResult(source, path, null, WatermarkFailureKind.None, null));
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so a cancellation ends the batch instead of being recorded as one
                    // file's failure.
                    throw;
                }
                catch (WatermarkException refusal)
                {
                    _logger.LogWarning(refusal, "Watermark refused for {Source}: {Kind}", source, refusal.Kind);
                    results.Add(new WatermarkFileResult(source, null, refusal.Message, refusal.Kind, refusal.Arguments));
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Watermark failed for {Source}", source);
                    results.Add(new WatermarkFileResult(source, null, error.Message, WatermarkFailureKind.Other, null));
                }
            }
        }
        // Reported once every file is handled, with the count equal to the total.
        progress?.Report(new(WatermarkPhase.Finalizing, sourcePaths.Count, sourcePaths.Count, null));
        return new WatermarkBatchResult(results);
    }

    /// <summary>
    /// An in-memory PNG of <paramref name="sourcePath"/>'s watermarked picture, its longer
    /// side held at or under <paramref name="maxEdge"/>, alpha intact, with the image's
    /// own orientation already applied, so the stamp lands where it will in the written file.
    /// </summary>
    public async Task<WatermarkPreview> RenderPreviewAsync(string sourcePath,
        WatermarkSettings settings, int maxEdge, CancellationToken ct = default)
    {
        // Below 16 pixels the preview is refused outright.
        if (maxEdge < 16) throw new ArgumentOutOfRangeException(nameof(maxEdge));
        (WatermarkFailureKind refusal, string? message) = Refuse(sourcePath);
        if (refusal != WatermarkFailureKind.Written)
            throw new WatermarkException(refusal, message ?? refusal.ToString(), Array.Empty<string>());
        WatermarkSettings normalized = ValidateSettings(settings);
        // The stamp is measured against the displayed picture, so the orientation and
        // displayed size are read from the original before the small decode.
        RasterImageInfo original = await RasterImage.IdentifyAsync(sourcePath, ct).ConfigureAwait(false);
        int orientation = WatermarkOrientation.Resolve(original.Metadata);
        (int originalWidth, int originalHeight) = WatermarkOrientation.DisplayedSize(original.Width, original.Height, orientation);
        // The decode target is capped by the longer original side, so a picture already smaller
        // than maxEdge is never asked to decode larger. For 4000x3000 with maxEdge 800 the request
        // is 800x800. The decoder may return something bigger, which the resize below trims.
        int scale = Math.Min(maxEdge, Math.Max(original.Width, original.Height));
        using RasterImage<Rgba32> image = await RasterImage.LoadAsync<Rgba32>(
            new ImageDecodeOptions { DecodeSize = new Size(scale, scale), SkipMetadata = false },
            sourcePath, ct).ConfigureAwait(false);
        // AutoOrient reads the orientation from the EXIF profile, so the value resolved from the
        // original is written there first. Otherwise the small decode could be turned differently
        // from the written file.
        if (orientation != 1)
        {
            ExifProfile profile = image.Metadata.ExifProfile ?? new ExifProfile();
            profile.SetValue(ExifTag.Orientation, (ushort)orientation);
            image.Metadata.ExifProfile = profile;
            image.Mutate(x => x.AutoOrient());
        }
        // Fit the longer side into the requested edge.
        if (Math.Max(image.Width, image.Height) > maxEdge)
            image.Mutate(x => x.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(maxEdge, maxEdge) }));
        ct.ThrowIfCancellationRequested();
        // Ratio of the preview to the displayed original, used to shrink the stamp and margin to
        // match. For a 4000x3000 original shown at 800x600 this is 800/4000 = 0.2, and the caller
        // gets it back to map preview pixels to the real image.
        double scale2D = (double)Math.Max(image.Width, image.Height) / Math.Max(originalWidth, originalHeight);
        DropProfileThatNoLongerMatches(image, sourcePath);
        // The picture is already upright, so the stamp is placed without rotation.
        Composite(image, normalized, originalWidth, originalHeight, scale2D, 1);
        using MemoryStream buffer = new();
        // The preview keeps its alpha channel.
        PngEncoder encoder = new() { ColorType = PngColorType.RgbWithAlpha, BitDepth = PngBitDepth.Bit8 };
        await image.SaveAsync(buffer, encoder, ct).ConfigureAwait(false);
        return new WatermarkPreview(buffer.ToArray(), image.Width, image.Height, scale2D);
    }

    /// <summary>
    /// A path that cannot be made absolute is kept as given. It can still be reserved and compared,
    /// and the failure surfaces later for that file alone.
    /// </summary>
    private static string FullPathOrSelf(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception error) when (error is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return path;
        }
    }

    private async Task<string> ApplyOneAsync(string sourcePath, WatermarkSettings settings,
        WatermarkOutputOptions options, IReadOnlySet<string> reserved, CancellationToken ct)
    {
        string resultPath = WatermarkOutputNaming.NextNonCollidingPath(
            FullPathOrSelf(WatermarkOutputNaming.BuildResultPath(sourcePath, options)), reserved);
        string folder = Path.GetDirectoryName(resultPath) ?? string.Empty;
        (RasterImage image, IImageEncoder encoder) = await LoadForEditingAsync(sourcePath, ct).ConfigureAwait(false);
        using (image)
        {
            ct.ThrowIfCancellationRequested();
            // Done before compositing and saving, so a non-RGB profile is never written into the
            // RGB result.
            DropProfileThatNoLongerMatches(image, sourcePath);
            int orientation = WatermarkOrientation.Resolve(image.Metadata);
            (int displayWidth, int displayHeight) = WatermarkOrientation.DisplayedSize(image.Width, image.Height, orientation);
            Composite(image, settings, displayWidth, displayHeight, 1d, orientation);
            // The result is written to a temporary file in the target folder and moved into
            // place only when complete, so a failed write never leaves a half file behind.
            string temp = Path.Combine(folder, $".wm-{Guid.NewGuid():N}.part");
            bool created = false;
            // The raw EXIF is read from the source file before the image's own copy is handled. A
            // null result means the result is saved without EXIF.
            byte[]? exif = await WatermarkExifCarrier.ReadRawAsync(sourcePath, ct).ConfigureAwait(false);
            WatermarkExifCarrier.Take(image);
            try
            {
                await using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536))
                {
                    // Set only once CreateNew has succeeded. A name that already existed belongs
                    // to someone else and must not be deleted by the finally block.
                    created = true;
                    if (exif is null)
                        await image.SaveAsync(stream, encoder, ct).ConfigureAwait(false);
                    else
                        await WatermarkExifCarrier.SaveWithExifAsync(image, encoder, stream,
                            Path.GetExtension(sourcePath), exif, _logger, ct).ConfigureAwait(false);
                }
                // Another writer can take the chosen name between picking it and the move. In that
                // case a fresh name is picked and the move retried, up to eight times. Any other
                // IOException, or a ninth clash, leaves the loop by exception and the temporary
                // file is deleted below.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // overwrite is false, so an existing file is never replaced.
                        File.Move(temp, resultPath, false);
                        break;
                    }
                    catch (IOException) when (attempt < 8 && File.Exists(resultPath))
                    {
                        resultPath = WatermarkOutputNaming.NextNonCollidingPath(resultPath, reserved);
                    }
                }
            }
            finally
            {
                // After a successful move the temporary name no longer exists, so this only cleans
                // up a failed or cancelled write.
                if (created && File.Exists(temp)) File.Delete(temp);
            }
            _logger.LogInformation("Watermark written: {Output} ({Width}x{Height}, orientation {Orientation})",
                resultPath, image.Width, image.Height, orientation);
        }
        return resultPath;
    }

    private static void Composite(RasterImage image, WatermarkSettings settings,
        int displayWidth, int displayHeight, double scale, int orientation)
    {
        WatermarkStamp stamp = WatermarkStampRenderer.Render(settings, displayWidth, displayHeight, scale);
        double margin = WatermarkGeometry.ResolveMarginPixels(settings, displayWidth, displayHeight) * scale;
        // Rounded, not truncated: 1333 * 0.2 = 266.6 gives 267.
        int canvasWidth = (int)Math.Round(displayWidth * scale);
        int canvasHeight = (int)Math.Round(displayHeight * scale);
        // With no rotation the stamp is placed against the pixels actually present, avoiding the
        // rounding of displayWidth * scale. Otherwise the canvas is the displayed size, and
        // ToStored maps the placement back onto the stored, unrotated pixels.
        if (orientation == 1)
        {
            canvasWidth = image.Width;
            canvasHeight = image.Height;
        }
        (int x, int y) = WatermarkGeometry.Place(settings.Position, canvasWidth, canvasHeight, stamp.Width, stamp.Height, margin);
        (WatermarkStamp stored, int storedX, int storedY) =
            WatermarkOrientation.ToStored(stamp, x, y, canvasWidth, canvasHeight, orientation);
        using RasterImage<Rgba32> overlay = stored.AsImage();
        image.Mutate(ctx => ctx.DrawImage(overlay, new Point(storedX, storedY), 1f));
    }

    /// <summary>Removes an ICC profile that does not describe RGB data, since the copy is RGB.</summary>
    private void DropProfileThatNoLongerMatches(RasterImage image, string sourcePath)
    {
        IccProfile? profile = image.Metadata.IccProfile;
        if (profile is null) return;
        IccColorSpaceType space;
        try
        {
            space = profile.Header.DataColorSpace;
        }
        catch (Exception)
        {
            return;
        }
        if (space == IccColorSpaceType.Rgb) return;
        _logger.LogInformation("Watermark: the {Space} ICC profile of {Source} is dropped from the RGB copy",
            space, Path.GetFileName(sourcePath));
        image.Metadata.IccProfile = null;
    }

    private static WatermarkSettings ValidateSettings(WatermarkSettings settings)
    {
        WatermarkSettings normalized = settings.Normalized();
        // Settings with no text or no image path fail the whole run before any file is touched.
        if (!normalized.HasContent)
        {
            if (normalized.Kind == WatermarkKind.Image)
                throw new WatermarkException(WatermarkFailureKind.MissingImage, "Choose a PNG for the watermark.",
                    new[] { string.Empty });
            throw new WatermarkException(WatermarkFailureKind.MissingText, "Enter the watermark text.",
                Array.Empty<string>());
        }
        // The watermark PNG is checked once per run, not per source.
        if (normalized.Kind == WatermarkKind.Image && !File.Exists(normalized.ImagePath))
        {
            string name = Path.GetFileName(normalized.ImagePath);
            throw new WatermarkException(WatermarkFailureKind.MissingImage,
                "The watermark image " + name + " was not found.", new[] { name });
        }
        return normalized;
    }

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp",
    };

    // TIFF is refused with its own message.
    private static readonly HashSet<string> TiffExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tif", ".tiff",
    };
}
