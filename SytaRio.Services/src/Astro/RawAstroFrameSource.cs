/*
 * Wraps a RAW file as a frame source whose size, kind and channel count come from a header
 * geometry given at construction, with the pixels decoded lazily. The first pixel access, or a
 * read of the white level or white balance, runs the decoder once under a lock and caches the
 * frame for later calls. A failed or mis-sized decode is remembered, so later calls throw without
 * decoding again. GetChannel and ReadRows both serve from the cached planes, and Dispose drops
 * them so further pixel access throws.
 */
using SytaRio.Astro.Imaging;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// A RAW file on disk, exposed through the same <see cref="IAstroFrameSource"/> contract as other
/// frame sources. The whole file is decoded on first access and held until the source is disposed.
/// </summary>
internal sealed class RawAstroFrameSource : IAstroFrameSource
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards the one-time decode so concurrent callers never run the decoder twice.
    /// </summary>
    private readonly Lock _sync = new();

    /// <summary>
    /// Stays null until a decode succeeds; it is read outside the lock as the fast path.
    /// </summary>
    private AstroLinearFrame? _decoded;
    /// <summary>
    /// Once set, it stays set, so every later Decode throws at once instead of retrying.
    /// </summary>
    private bool _decodeFailed;
    private bool _disposed;

    public RawAstroFrameSource(string filePath, AstroFrameGeometry geometry, ILogger logger)
    {
        FilePath = filePath;
        Geometry = geometry;
        _logger = logger;
    }

    public string FilePath { get; }
    public AstroFrameGeometry Geometry { get; }
    /// <summary>
    /// These come from the header geometry and need no decode.
    /// </summary>
    public AstroFrameSourceKind Kind => Geometry.Kind;
    public int Width => Geometry.Width;
    public int Height => Geometry.Height;
    public int ChannelCount => Geometry.ChannelCount;

    /// <summary>
    /// False: the whole frame is decoded into memory before the first row is asked for.
    /// </summary>
    public bool SupportsRowStreaming => false;

    /// <summary>
    /// Reading either property forces the full decode and throws if it fails.
    /// </summary>
    public float WhiteLevel => Decode().WhiteLevel;
    public IReadOnlyList<float> CameraWhiteBalance => Decode().CameraWhiteBalance;

    public FloatPlane GetChannel(int channel, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);

        AstroLinearFrame frame = Decode(ct);
        // Channel 0 is red and 1 green; any higher index that passed the ChannelCount check gets
        // blue.
        return channel switch
        {
            0 => frame.Planes.Red,
            1 => frame.Planes.Green,
            _ => frame.Planes.Blue,
        };
    }

    public void ReadRows(int channel, int firstRow, int rowCount, Span<float> destination,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(firstRow);
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        if (firstRow + rowCount > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount),
                $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {Height}-row frame.");
        }
        // The product is taken as a long before it is compared with the destination length.
        long pixels = (long)rowCount * Width;
        if (destination.Length < pixels)
        {
            throw new ArgumentException(
                $"{rowCount} rows of {Width} samples need {pixels} floats, the destination holds {destination.Length}.",
                nameof(destination));
        }

        FloatPlane plane = GetChannel(channel, ct);
        // Row r starts at r * Width; e.g. Width 4000, firstRow 10, rowCount 2 copies 8000 floats
        // from offset 40000.
        plane.Data.AsSpan(firstRow * Width, (int)pixels).CopyTo(destination);
    }

    private AstroLinearFrame Decode(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_decoded is not null) return _decoded;

        using Lock.Scope _ = _sync.EnterScope();
        // Checked again under the lock because another thread may have finished the decode while
        // this one waited.
        if (_decoded is not null) return _decoded;
        if (_decodeFailed)
        {
            throw new InvalidOperationException("The RAW frame could not be decoded: " + FilePath);
        }

        AstroLinearFrame? frame = AstroRawDecoder.DecodeLinear(FilePath, ct: ct);
        if (frame is null)
        {
            _decodeFailed = true;
            _logger.LogWarning("[ASTRO] Linear RAW decode failed for {File}.", Path.GetFileName(FilePath));
            throw new InvalidOperationException("The RAW frame could not be decoded: " + FilePath);
        }
        // A frame whose size differs from the header would break callers that sized buffers from
        // Width and Height, so it is rejected.
        if (frame.Width != Width || frame.Height != Height)
        {
            _decodeFailed = true;
            throw new InvalidOperationException(
                $"The RAW frame decoded to {frame.Width}x{frame.Height} but its header said {Width}x{Height}: {FilePath}");
        }

        _decoded = frame;
        return frame;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        // Drop the decoded pixels rather than waiting for the GC.
        _decoded = null;
    }
}
