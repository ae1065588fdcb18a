namespace SytaRio.Astro.Imaging;

/// <summary>
/// Produces scene-linear rows of one logical image plane on demand, many rows at a time, into a
/// caller-owned buffer.
/// </summary>
public interface IPlaneRowReader
{
    /// <summary>The plane's width in samples.</summary>
    int Width { get; }

    /// <summary>The plane's height in samples.</summary>
    int Height { get; }

    /// <summary>
    /// Writes <paramref name="rowCount"/> whole rows starting at <paramref name="firstRow"/> into
    /// <paramref name="destination"/>, row-major.
    /// </summary>
    /// <param name="firstRow">
    /// First output row, in the same orientation as <see cref="FloatPlane.Row"/> (row 0 is the top
    /// row).
    /// </param>
    /// <param name="rowCount">Number of rows to write.</param>
    /// <param name="destination">At least <c>Width * rowCount</c> samples.</param>
    void ReadRows(
        int firstRow,
        int rowCount,
        Span<float> destination,
        CancellationToken ct = default);
}
