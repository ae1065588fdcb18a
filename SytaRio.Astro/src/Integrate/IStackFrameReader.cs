namespace SytaRio.Astro.Integrate;

/// <summary>
/// The one place a stacking pass reads frame data from. A pass holds a few rows of a few frames at
/// a time, so it never asks for a whole frame's worth of samples.
///
/// Rows are in canonical frame row order, row 0 on top, to match
/// <see cref="Imaging.IPlaneRowReader"/>.
/// </summary>
public interface IStackFrameReader
{
    /// <summary>Width and height of the raster the source rows are given in.</summary>
    (int Width, int Height) SizeOf(string key);

    /// <summary>
    /// Writes rows [firstRow, firstRow + rowCount) of <paramref name="key"/> into
    /// <paramref name="destination"/>, row-major.
    /// </summary>
    /// <param name="key">Opaque caller key identifying the source.</param>
    /// <param name="firstRow">First output row, top of frame first.</param>
    /// <param name="rowCount">Number of rows to write.</param>
    /// <param name="destination">At least <c>frameWidth * rowCount</c> samples.</param>
    /// <param name="ct">Cancellation token.</param>
    void ReadRows(string key, int firstRow, int rowCount, Span<float> destination,
        CancellationToken ct);
}
