using System;
using System.Threading;
namespace SytaRio.Astro.Imaging;

/// <summary>
/// The read side the correction sources expose, so a row band of a plane can be
/// handed on without that plane ever being held whole.
/// </summary>
/// <remarks>
/// <para>
/// This is <c>IPlaneRowSource</c> minus <c>Close</c>. A correction chained in front
/// of a registration source merely borrows that source to pull rows from, and must
/// not be able to close out from under it; the chain is owned and closed once, by the
/// caller that built it. Keeping the reader narrow is the point—if it carried
/// <c>Close</c>, every derivation would have to decide whether upstream ownership had
/// transferred.
/// </para>
/// <para>
/// Every adapter of it is cheap and holds no state beyond references, so a fresh one
/// per frame costs nothing.
/// </para>
/// </remarks>
public interface IPlaneRowReader
{
    /// <summary>Width of every row, in pixels.</summary>
    int Width
    {
        // Also the row stride: a band of n rows fills n × Width floats of the destination, packed
        // with no gap between rows.
        get;
    }


    /// <summary>Number of rows.</summary>
    int Height
    {
        // A band must end at or before this row; the readers shown throw rather than return a
        // short band.
        get;
    }


    /// <summary>
    /// Fills <paramref name="destination"/> with rows
    /// <paramref name="firstRow"/> .. <c>firstRow + rowCount - 1</c>, exactly as
    /// <c>IPlaneRowSource.ReadRows</c> does.
    /// </summary>
    void ReadRows(int firstRow, int rowCount, Span<float> destination, CancellationToken ct = default);
}
