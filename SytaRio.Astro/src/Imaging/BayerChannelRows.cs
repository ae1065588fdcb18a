using System;
using System.Threading;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Imaging;

/// <summary>
/// A <see cref="IPlaneRowReader"/> that presents a Bayer mosaic as one of its
/// half-resolution colour planes.
/// </summary>
/// <remarks>
/// <para>
/// This is the step that lets colour stacking share everything below it. A mosaic has
/// one plane per pixel; a frame once debayered has three, and three columns of a
/// pixel-by-pixel sigma clip holds three values per output pixel at a time—the
/// footprint the memory matter warns about, again by a factor no windowing buys back.
/// So colour takes the other road: each colour of the CFA is an ordinary plane at half
/// resolution, which is the same statement the luminance decision already rests on.
/// </para>
/// <para>
/// The reader is stateless beyond the band it reads and its scratch buffer, so
/// registration can open a fresh one per frame for no cost.
/// </para>
/// </remarks>
public sealed class BayerChannelRows : IPlaneRowReader
{
    private readonly IPlaneRowReader _mosaic;
    private readonly CfaPattern _pattern;
    private readonly CfaColor _colour;

    /// <summary>Scratch for one band of the mosaic, kept between calls.</summary>
    private float[] _band = [];

    /// <summary>
    /// Opens a reader over one colour of <paramref name="mosaic"/>; an odd trailing
    /// row or column of the mosaic is dropped by the halving.
    /// </summary>
    public BayerChannelRows(IPlaneRowReader mosaic, CfaPattern pattern, CfaColor colour)
    {
        ArgumentNullException.ThrowIfNull(mosaic);

        // A 1-pixel dimension would halve to zero, and no half-size plane would remain.
        if (mosaic.Width < 2 || mosaic.Height < 2)
        {
            throw new ArgumentException($"A {mosaic.Width}x{mosaic.Height} mosaic is too small to halve.", nameof(mosaic));
        }

        _mosaic = mosaic;
        _pattern = pattern;
        _colour = colour;

        // Integer halving drops an odd trailing line: for example a 4017 × 3011 mosaic reads as
        // 2008 × 1505.
        Width = mosaic.Width / 2;
        Height = mosaic.Height / 2;
    }

    /// <inheritdoc/>
    public int Width
    {
        get;
    }


    /// <inheritdoc/>
    public int Height
    {
        get;
    }


    /// <inheritdoc/>
    public void ReadRows(int firstRow, int rowCount, Span<float> destination, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(firstRow);
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);

        if (firstRow + rowCount > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount),
                $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {Height}-row image.");
        }

        // Returns before the mosaic is touched or any scratch is grown.
        if (rowCount == 0)
        {
            return;
        }

        int mosaicWidth = _mosaic.Width;

        // The two mosaic rows one output row is taken from. Pulling the whole band in
        // at once lets HalfSizeRow stride down it exactly as it does for a whole frame.
        long bandLength = (long)2 * rowCount * mosaicWidth;

        if (bandLength > int.MaxValue)
        {
            throw new ArgumentException("The requested band is too large to read at once.", nameof(rowCount));
        }

        // The scratch only grows and is kept on the instance, so two ReadRows calls running at
        // once would share it.
        if (_band.Length < bandLength)
        {
            _band = new float[bandLength];
        }

        Span<float> band = _band.AsSpan(0, (int)bandLength);
        // Output row r comes from mosaic rows 2r and 2r + 1: for example firstRow 10 and rowCount
        // 4 read mosaic rows 20..27.
        _mosaic.ReadRows(firstRow * 2, rowCount * 2, band, ct);

        for (int row = 0; row < rowCount; row++)
        {
            ct.ThrowIfCancellationRequested();

            Span<float> dest = destination.Slice(row * Width, Width);
            // The absolute mosaic row of the pair, always even, and not its index within the band,
            // so the pattern is placed by where the band sits in the frame.
            int outY = (firstRow + row) * 2;
            Span<float> pair = band.Slice(row * 2 * mosaicWidth, 2 * mosaicWidth);

            switch (_colour)
            {
                case CfaColor.Red:
                    Debayer.HalfSizeRow(pair, mosaicWidth, outY, _pattern, red: dest);
                    break;
                case CfaColor.Green:
                    Debayer.HalfSizeRow(pair, mosaicWidth, outY, _pattern, green: dest);
                    break;
                // Every colour other than Red and Green, Blue included, reads the blue sites.
                default:
                    Debayer.HalfSizeRow(pair, mosaicWidth, outY, _pattern, blue: dest);
                    break;
            }
        }
    }
}
