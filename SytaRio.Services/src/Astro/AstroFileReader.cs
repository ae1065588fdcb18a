/*
 * Reads astro frame files, routing each path by type. FITS paths go to the FITS reader and header
 * reader, while other supported frame paths go through the raw decoder's metadata snapshot. Open,
 * TryReadGeometry and TryReadMetadata return null rather than throwing for missing files,
 * unsupported paths, an unavailable raw decoder, or FITS files that fail with FITS, IO or access
 * errors. For a raw file, Open reads the geometry first and passes it, with the logger, to
 * RawAstroFrameSource.
 */
using SytaRio.Astro;
using SytaRio.Astro.Fits;
using SytaRio.Astro.Imaging;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Opens astro frame files. FITS goes through the FITS reader; camera raw goes through LibRaw.
/// </summary>
public sealed class AstroFileReader : IAstroFileReader
{
    private readonly ILogger<AstroFileReader> _logger;

    public AstroFileReader(ILogger<AstroFileReader> logger)
    {
        _logger = logger;
    }

    public bool CanOpen(string filePath)
    {
        // A null or blank path yields false instead of an exception.
        return !string.IsNullOrWhiteSpace(filePath) && MediaFileSupport.IsAstroFramePath(filePath);
    }

    public AstroFrameGeometry? TryReadGeometry(string filePath, CancellationToken ct = default)
    {
        // Throws on a blank path, while TryReadMetadata throws only on null and lets a blank path
        // return null through CanOpen.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ct.ThrowIfCancellationRequested();
        if (!CanOpen(filePath) || !File.Exists(filePath)) return null;

        if (MediaFileSupport.IsAstroPath(filePath))
        {
            // The FITS source is opened only for its geometry and is disposed on return.
            using var source = OpenFits(filePath, ct);
            return source?.Geometry;
        }

        if (!AstroRawDecoder.IsAvailable)
        {
            LogUnavailable(filePath);
            return null;
        }

        var snapshot = RawImageDecoder.GetMetadataSnapshot(filePath);
        // Missing, zero or negative dimensions give no geometry at all.
        if (snapshot is null || snapshot.Width is null or <= 0 || snapshot.Height is null or <= 0)
        {
            return null;
        }

        // Raw frames are always reported as three channels.
        return new AstroFrameGeometry(
            snapshot.Width.Value,
            snapshot.Height.Value,
            ChannelCount: 3,
            Kind: AstroFrameSourceKind.Raw);
    }

    public AstroFrameMetadata? TryReadMetadata(string filePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ct.ThrowIfCancellationRequested();
        if (!CanOpen(filePath) || !File.Exists(filePath)) return null;

        if (MediaFileSupport.IsAstroPath(filePath))
        {
            return TryReadFitsMetadata(filePath, ct);
        }

        if (!AstroRawDecoder.IsAvailable)
        {
            LogUnavailable(filePath);
            return null;
        }

        var raw = RawImageDecoder.GetMetadataSnapshot(filePath);
        if (raw is null) return null;

        return new AstroFrameMetadata
        {
            Width = raw.Width ?? 0,
            Height = raw.Height ?? 0,
            PlaneCount = 3,
            BitPix = 16,

            ExposureSeconds = raw.Shutter is > 0 ? (double?)raw.Shutter : null,
            ObservedRaw = raw.TakenDate?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            Observed = raw.TakenDate is { } taken
                ? DateTime.SpecifyKind(taken, DateTimeKind.Unspecified)
                : null,

            Gain = raw.IsoSpeed is > 0 ? (double?)raw.IsoSpeed : null,
            FocalLengthMm = raw.FocalLength is > 0 ? (double?)raw.FocalLength : null,

            // Make and model are often a duplicated pair ("Canon Canon EOS R6m2"), so the model
            // string that already names the maker is not repeated in front of itself.
            Instrument = ComposeInstrument(raw.Make, raw.Model),

            FrameTypeSource = AstroFrameTypeSource.Unknown
        };
    }

    /// <summary>
    /// Only the first word of make is used as the vendor prefix. For example, make "Nikon
    /// Corporation" with model "D850" gives "Nikon D850", while a model starting with "Canon" is
    /// returned unchanged. A blank make returns the model, and a blank model returns the make.
    /// </summary>
    private static string? ComposeInstrument(string? make, string? model)
    {
        var m = make?.Trim();
        var mod = model?.Trim();
        if (string.IsNullOrEmpty(mod)) return string.IsNullOrEmpty(m) ? null : m;
        if (string.IsNullOrEmpty(m)) return mod;

        var vendor = m!.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return !string.IsNullOrEmpty(vendor)
               && mod!.StartsWith(vendor, StringComparison.OrdinalIgnoreCase)
            ? mod
            : $"{vendor} {mod}";
    }

    public IAstroFrameSource? Open(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // FITS talks to the codec directly: it has no LibRaw involvement at all.
        if (MediaFileSupport.IsAstroPath(filePath))
        {
            return OpenFits(filePath, ct);
        }

        // For a raw path, TryReadGeometry also checks the extension, existence and decoder
        // availability before a source is built.
        var geometry = TryReadGeometry(filePath, ct);
        return geometry is null ? null : new RawAstroFrameSource(filePath, geometry, _logger);
    }

    /// <summary>
    /// Opens a FITS file straight off disk, refusing anything that is not a plain image. A FITS file
    /// can legitimately carry no image at all, so that case is a normal null rather than an error.
    /// </summary>
    private FitsAstroFrameSource? OpenFits(string filePath, CancellationToken ct)
    {
        // FITS paths reach here from Open without the CanOpen check, so existence is tested here.
        if (!File.Exists(filePath)) return null;

        try
        {
            // When TryOpen returns null, verdict carries the reason, which is logged only at debug
            // level.
            var source = FitsAstroFrameSource.TryOpen(filePath, out var verdict, ct: ct);
            if (source is null)
            {
                _logger.LogDebug(
                    "[ASTRO] {File} is not a readable FITS image: {Reason}",
                    Path.GetFileName(filePath), verdict.Reason);
            }

            return source;
        }
        catch (Exception ex) when (ex is FitsException or IOException or UnauthorizedAccessException)
        {
            // A corrupt file is a per-file outcome, not a reason to fail the whole read pass.
            _logger.LogDebug(ex, "[ASTRO] {File} could not be opened.", Path.GetFileName(filePath));
            return null;
        }
    }

    private AstroFrameMetadata? TryReadFitsMetadata(string filePath, CancellationToken ct)
    {
        try
        {
            var file = FitsHeaderReader.Read(filePath, ct: ct);
            // The image HDU is preferred, and the primary header is used when the file has none.
            return AstroKeywordMap.Map(file.PrimaryImage ?? file.Primary);
        }
        catch (Exception ex) when (ex is FitsException or IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "[ASTRO] {File} has no readable FITS header.", Path.GetFileName(filePath));
            return null;
        }
    }

    private void LogUnavailable(string filePath)
    {
        // Logged at debug level once per file, since every raw file hits this path while LibRaw is
        // unavailable.
        _logger.LogDebug(
            "[ASTRO] LibRaw is unavailable, so {File} cannot be opened as an astro frame. "
            + "On macOS check that libraw.dylib sits beside the app; on Linux that the system LibRaw package is installed.",
            Path.GetFileName(filePath));
    }
}
