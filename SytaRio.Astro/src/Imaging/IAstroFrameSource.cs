namespace SytaRio.Astro.Imaging;

/// <summary>Normalised access to one frame's image data.</summary>
public interface IAstroFrameSource : IDisposable
{
    string FilePath { get; }
    AstroFrameSourceKind Kind { get; }
    /// <summary>
    /// ReadRows fills Width samples per row, so 6000 wide by 10 rows needs at least 60000 floats.
    /// </summary>
    int Width { get; }
    int Height { get; }
    /// <summary>
    /// Valid channel arguments for GetChannel and ReadRows run from 0 to ChannelCount - 1.
    /// </summary>
    int ChannelCount { get; }
    AstroFrameGeometry Geometry { get; }

    /// <summary>
    /// Whether this source supports <see cref="ReadRows"/>. Sources that do not answer
    /// <see cref="GetChannel"/> instead.
    /// </summary>
    bool SupportsRowStreaming { get; }

    /// <summary>
    /// Scene-linear sample that brackets white on this source.
    /// </summary>
    float WhiteLevel { get; }

    /// <summary>
    /// Per-channel gain recorded at capture time, in RGB channel order. Empty when the file
    /// records none.
    /// </summary>
    IReadOnlyList<float> CameraWhiteBalance { get; }

    /// <summary>
    /// Materialises one demosaiced channel.
    /// </summary>
    FloatPlane GetChannel(int channel, CancellationToken ct = default);

    /// <summary>
    /// Scene-linear rows [<paramref name="firstRow"/>, <paramref name="firstRow"/> +
    /// <paramref name="rowCount"/>) of <paramref name="channel"/> in canonical frame row order
    /// (row 0 is the top row), written row-major into <paramref name="destination"/>, without
    /// materialising the whole channel. Only meaningful where <see cref="SupportsRowStreaming"/>
    /// is true; other sources answer <see cref="GetChannel"/>.
    /// </summary>
    void ReadRows(
        int channel, int firstRow, int rowCount, System.Span<float> destination,
        CancellationToken ct = default);
}
