using System;
using System.Threading;
using SytaRio.Core.Models;
namespace SytaRio.Astro.Imaging;

/// <summary>
/// A <see cref="IPlaneRowReader"/> that presents one colour channel of an
/// <see cref="IAstroFrameSource"/>, so registration can find the stars in an RGB
/// frame on a single plane. Band reads go straight through to the source.
/// </summary>
public sealed class AstroFrameChannelRows : IPlaneRowReader
{
    private readonly IAstroFrameSource _source;
    private readonly int _channel;

    /// <summary>
    /// Presents <c>channel</c> of <paramref name="source"/> as a
    /// <see cref="IPlaneRowReader"/>. Band reads go straight through to the source.
    /// </summary>
    public AstroFrameChannelRows(IAstroFrameSource source, int channel)
    {
        // The channel is passed on unchecked, so its range is whatever the source's ReadRows
        // accepts.
        _channel = channel;
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <inheritdoc/>
    public int Width => _source.Width;

    /// <inheritdoc/>
    public int Height => _source.Height;

    /// <inheritdoc/>
    public void ReadRows(int firstRow, int rowCount, Span<float> destination, CancellationToken ct = default)
    {
        // Width and Height are the source's own, so the destination must hold rowCount × source
        // width floats.
        _source.ReadRows(_channel, firstRow, rowCount, destination, ct);
    }
}
