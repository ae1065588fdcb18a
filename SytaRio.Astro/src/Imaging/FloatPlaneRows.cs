using System;
using System.Threading;
using SytaRio.Core.Models;
namespace SytaRio.Astro.Imaging;

/// <summary>
/// A <see cref="IPlaneRowReader"/> over a <see cref="FloatPlane"/> already held in
/// memory; band reads copy straight out of its data.
/// </summary>
public sealed class FloatPlaneRows : IPlaneRowReader
{
    private readonly FloatPlane _plane;

    /// <summary>Presents <paramref name="plane"/> as a row reader.</summary>
    public FloatPlaneRows(FloatPlane plane)
    {
        _plane = plane ?? throw new ArgumentNullException(nameof(plane));
    }

    /// <inheritdoc/>
    public int Width => _plane.Width;

    /// <inheritdoc/>
    public int Height => _plane.Height;

    /// <inheritdoc/>
    public void ReadRows(int firstRow, int rowCount, Span<float> destination, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(firstRow);
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);

        // A zero-row request at firstRow == Height passes and copies nothing.
        if (firstRow + rowCount > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount),
                $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {Height}-row plane.");
        }

        // Data is taken as row-major with a stride of Width, so row r starts at r × Width; a
        // destination shorter than the band makes CopyTo throw.
        _plane.Data.AsSpan(firstRow * Width, rowCount * Width).CopyTo(destination);
    }
}
