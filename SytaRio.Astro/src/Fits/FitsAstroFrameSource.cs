using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Fits;

/// <summary>
/// A FITS file exposed as an astro frame.
///
/// A single-plane frame whose header records a Bayer pattern is kept as a monochrome mosaic and
/// debayered into three channels on first access; a single-plane frame without one stays mono,
/// and three planes pass through as the RGB triple they are. No white balance is taken from the
/// header: the planes are used as they were measured.
/// </summary>
public sealed class FitsAstroFrameSource : IAstroFrameSource
{
    private readonly FitsHdu _hdu;
    private readonly FitsReadLimits _limits;
    /// <summary>
    /// One slot per channel, filled lazily. For a Bayer source, Debayer fills all three slots in
    /// one call.
    /// </summary>
    private readonly FloatPlane?[] _planes;

    private FileStream? _stream;
    private FloatPlane? _mosaic;
    private float? _whiteLevel;
    private bool _disposed;
    /// <summary>
    /// Guards the shared stream and the lazy reads. GetChannel checks for a cached plane before
    /// taking it, so each slot is written once and never replaced until Dispose.
    /// </summary>
    private readonly Lock _sync = new();

    private FitsAstroFrameSource(string filePath, FitsHdu hdu, AstroFrameGeometry geometry, string? bayerPattern, FitsReadLimits limits)
    {
        FilePath = filePath;
        Geometry = geometry;
        BayerPattern = bayerPattern;
        _hdu = hdu;
        _limits = limits;
        // Sized from the geometry, not from the file. A Bayer mosaic stored as one plane still
        // gets three slots.
        _planes = new FloatPlane[geometry.ChannelCount];
    }

    /// <summary>
    /// Reads the frame's header, and reports whether the pixels can be read before they
    /// are.
    /// </summary>
    /// <returns>
    /// The frame; or <c>null</c> when the header cannot be read or the verdict says the
    /// file holds no supported image.
    /// </returns>
    public static FitsAstroFrameSource? TryOpen(string filePath, FitsReadLimits? limits = null, CancellationToken ct = default)
        => TryOpen(filePath, out _, limits, ct);

    /// <inheritdoc cref="TryOpen(string, FitsReadLimits?, CancellationToken)" />
    public static FitsAstroFrameSource? TryOpen(string filePath, out FitsImageVerdict verdict, FitsReadLimits? limits = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        limits ??= FitsReadLimits.Default;
        verdict = FitsImageVerdict.Ok;

        FitsFile file;
        FitsHdu? hdu;

        try
        {
            file = FitsHeaderReader.Read(filePath, limits, ct);
            hdu = file.PrimaryImage;
        }
        catch (FitsException exception)
        {
            verdict = new FitsImageVerdict(FitsImageSupport.NoImage, exception.Message);
            return null;
        }

        // The verdict reaches the caller through the out parameter even when the method returns
        // null.
        verdict = FitsPixelReader.Inspect(hdu, file.StreamLength, limits);

        if (!verdict.IsSupported || hdu is null)
            return null;

        var fileChannels = FitsPixelReader.PlaneCountOf(hdu);

        // Bayer is kept as a monochrome mosaic so it is debayered from the real pattern, and
        // is three channels once it has been.
        var bayer = fileChannels == 1 ? BayerPatternOf(hdu, (int)hdu.Height) : null;
        // Example: a single plane whose header has a Bayer pattern gives 3 channels; a single
        // plane without one stays at 1.
        var channels = bayer is null ? fileChannels : 3;

        // No white balance comes from the file's header: the planes are used as they were measured.
        var geometry = new AstroFrameGeometry((int)hdu.Width, (int)hdu.Height, channels, AstroFrameSourceKind.Fits);
        return new FitsAstroFrameSource(filePath, hdu, geometry, bayer, limits);
    }

    public string FilePath { get; }

    /// <summary>
    /// The Bayer pattern of a single-plane mosaic, matched to the row order of the pixels
    /// read; <c>null</c> when the frame is not debayered.
    /// </summary>
    public string? BayerPattern { get; }

    /// <summary>
    /// The frame's Bayer pattern as the header records it (<c>BAYERPAT</c>), normalised,
    /// independent of whether the source debayers it.
    /// </summary>
    public string? HeaderBayerPattern
        => AstroKeywordMap.NormalizeBayerPattern(
            AstroKeywordMap.GetString(_hdu.Header, AstroHeaderField.BayerPattern));
    public FitsHdu Hdu => _hdu;
    public AstroFrameGeometry Geometry { get; }
    public AstroFrameSourceKind Kind => AstroFrameSourceKind.Fits;
    public int Width => Geometry.Width;
    public int Height => Geometry.Height;
    public int ChannelCount => Geometry.ChannelCount;
    /// <summary>
    /// Debayering needs the whole mosaic, so a Bayer source cannot hand out rows without reading
    /// the full frame.
    /// </summary>
    public bool SupportsRowStreaming => BayerPattern is null;

    public float WhiteLevel
        => _whiteLevel ??= ComputeWhiteLevel();

    /// <summary>
    /// Always empty: no white balance is taken from a FITS header.
    /// </summary>
    public IReadOnlyList<float> CameraWhiteBalance => Array.Empty<float>();

    private float ComputeWhiteLevel()
    {
        // A HEADER KEYWORD STATES A WHITE LEVEL; THE PIXEL TYPE IMPLIES ONE
        if (_hdu.Header.TryGetDouble("DATAMAX", out var dataMax) && double.IsFinite(dataMax) && dataMax > 0)
            return (float)dataMax;

        // Example: BITPIX 16 with BZERO 32768 and BSCALE 1 gives 32768 + 32767 = 65535.
        double typeMax = _hdu.BitPix switch
        {
            8 => byte.MaxValue,
            16 => short.MaxValue,
            32 => int.MaxValue,
            64 => long.MaxValue,
            _ => double.NaN   // float and double: the range is taken as [0,1]
        };

        // NaN marks the float BITPIX codes, whose range is taken as [0,1].
        return double.IsNaN(typeMax)
            ? 1f
            : (float)(_hdu.BZero + _hdu.BScale * typeMax);
    }

    /// <inheritdoc />
    public FloatPlane GetChannel(int channel, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);

        // Fast path without the lock. It is repeated after the lock is taken, because another
        // thread may have filled the slot in between.
        var existing = _planes[channel];
        if (existing is not null)
            return existing;

        using (_sync.EnterScope())
        {
            existing = _planes[channel];
            if (existing is not null)
                return existing;

            // One Debayer call fills every channel, so the slot is read back directly afterwards.
            if (BayerPattern is not null)
            {
                Debayer(ct);
                return _planes[channel]!;
            }

            // The stream is opened on the first pixel read and reused under the lock.
            var plane = FitsPixelReader.ReadPlane(Stream(), _hdu, channel, _limits, ct);
            _planes[channel] = plane;

            return plane;
        }
    }

    public FloatPlane? GetMosaic(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (BayerPattern is null)
            return null;

        var cached = _mosaic;
        if (cached is not null)
            return cached;

        // The mosaic is cached apart from the planes, so it stays available after debayering.
        using (_sync.EnterScope())
            return _mosaic ??= FitsPixelReader.ReadPlane(Stream(), _hdu, 0, _limits, ct);
    }

    private void Debayer(CancellationToken ct)
    {
        static CfaPattern ParsedPattern(string? name)
            => CfaPatternExtensions.TryParse(name) is { } pattern
                ? pattern
                : throw new InvalidOperationException($"{name} is not a CFA pattern.");

        var pattern = ParsedPattern(BayerPattern);
        // A mosaic already read by GetMosaic is reused. One read here is not stored in _mosaic.
        var mosaic = _mosaic ?? FitsPixelReader.ReadPlane(Stream(), _hdu, 0, _limits, ct);

        var rgb = SytaRio.Astro.Imaging.Debayer.Bilinear(mosaic, pattern, ct);

        _planes[0] = rgb.Red;
        _planes[1] = rgb.Green;
        _planes[2] = rgb.Blue;
    }

    /// <inheritdoc />
    public void ReadRows(int channel, int firstRow, int rowCount, Span<float> destination, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);

        // A debayered source holds a whole frame per channel anyway
        if (BayerPattern is not null)
        {
            var plane = GetChannel(channel, ct);

            // Example: with Height 100, firstRow 90 and rowCount 20, row 109 is past the end and
            // this throws.
            if (firstRow + rowCount > Height)
                throw new ArgumentOutOfRangeException(nameof(rowCount), $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {Height}-row frame.");

            plane.Data.AsSpan(firstRow * Width, rowCount * Width).CopyTo(destination);

            return;
        }

        // Read without the lock: a non-null slot is final.
        var materialised = _planes[channel];
        if (materialised is not null)
        {
            if (firstRow + rowCount > Height)
                throw new ArgumentOutOfRangeException(nameof(rowCount), $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {Height}-row frame.");

            materialised.Data.AsSpan(firstRow * Width, rowCount * Width).CopyTo(destination);

            return;
        }

        // The stream position is shared, so reading rows from the file is serialised.
        using (_sync.EnterScope())
            FitsPixelReader.ReadRows(Stream(), _hdu, channel, firstRow, rowCount, destination, _limits, ct);
    }

    /// <summary>
    /// FileShare.Read lets other readers open the file; RandomAccess suits seeking to planes and
    /// rows.
    /// </summary>
    private FileStream Stream()
        => _stream ??= new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.RandomAccess);

    /// <summary>
    /// The FITS file numbers its rows from the bottom, so the header's pattern is flipped
    /// to match the pixels actually read.
    /// </summary>
    /// <returns>The flipped pattern; or <c>null</c> when the header records none.</returns>
    private static string? BayerPatternOf(FitsHdu hdu, int height)
    {
        var pattern = CfaPatternExtensions.TryParse(
            AstroKeywordMap.NormalizeBayerPattern(AstroKeywordMap.GetString(hdu.Header, AstroHeaderField.BayerPattern)));

        // The height is passed because after a vertical flip, the pattern row that lands on row 0
        // depends on whether the height is odd or even.
        return pattern is { } native
            ? CfaPatternExtensions.ToPatternName(native.FlipVertical(height))
            : null;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;

        _disposed = true;

        _stream?.Dispose();
        _stream = null;
        _mosaic = null;

        // Releases the cached planes. Any later public call throws on the _disposed check first.
        Array.Clear(_planes);
    }
}
