namespace SytaRio.Astro.Weights;

/// <summary>
///     The local faculty's output: a coarse map in [0,1] over the registered raw geometry, 16 px per cell.
///     Coarse because the things weighted are low-frequency by nature.
///     Persisted as UInt8/255 by <see cref="WeightMapCodec"/>.
/// </summary>
public sealed class WeightMap
{
    /// <summary>Cell edge in raw source pixels.</summary>
    public const int CellSize = 16;

    /// <summary>No source axis may have fewer than 64 cells, unless it has fewer pixels.</summary>
    public const int MinimumCells = 64;

    /// <summary>
    /// The caller's array backs the map directly, so later writes to that array show through Cells
    /// and SampleAt.
    /// </summary>
    private readonly float[] _cells;

    /// <summary>
    /// Source dimensions are stored as given; SampleAt treats any value below 1 as 1.
    /// </summary>
    public WeightMap(int sourceWidth, int sourceHeight, float[] cells, int cellsX, int cellsY)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentOutOfRangeException.ThrowIfLessThan(cellsX, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cellsY, 1);
        if (cells.Length != cellsX * cellsY)
            throw new ArgumentException("The cell count does not match the grid.", nameof(cells));

        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        CellsX = cellsX;
        CellsY = cellsY;
        _cells = cells;
    }

    /// <summary>A map holding one value everywhere, 1 by default.</summary>
    public static WeightMap Uniform(int sourceWidth, int sourceHeight, float value = 1f)
    {
        var (cellsX, cellsY) = GridFor(sourceWidth, sourceHeight);
        var cells = new float[cellsX * cellsY];
        Array.Fill(cells, Math.Clamp(value, 0f, 1f));
        return new WeightMap(sourceWidth, sourceHeight, cells, cellsX, cellsY);
    }

    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public int CellsX { get; }
    public int CellsY { get; }
    public IReadOnlyList<float> Cells => _cells;

    /// <summary>
    /// Out-of-range indices clamp to the edge cell, which is how SampleAt holds edge values instead
    /// of extrapolating.
    /// </summary>
    public float Cell(int cx, int cy) =>
        _cells[Math.Clamp(cy, 0, CellsY - 1) * CellsX + Math.Clamp(cx, 0, CellsX - 1)];

    /// <summary>
    ///     Bilinear sample at a raw pixel position. Cell centers sit at cell + 0.5, and
    ///     positions beyond the edge cells hold their value — the map never extrapolates.
    /// </summary>
    public float SampleAt(double x, double y)
    {
        var fx = CellsX / (double)Math.Max(1, SourceWidth);
        var fy = CellsY / (double)Math.Max(1, SourceHeight);
        // This maps pixel centers onto cell coordinates so cell centers fall on integer gx. With
        // 1024 px over 64 cells, pixel 7.5 lands at gx 0.
        var gx = (x + 0.5) * fx - 0.5;
        var gy = (y + 0.5) * fy - 0.5;

        var x0 = (int)Math.Floor(gx);
        var y0 = (int)Math.Floor(gy);
        // tx and ty lie in [0,1). Past an edge the clamped neighbours equal v00, so the blend
        // returns the edge value.
        var tx = (float)(gx - x0);
        var ty = (float)(gy - y0);

        var v00 = Cell(x0, y0);
        var v10 = Cell(x0 + 1, y0);
        var v01 = Cell(x0, y0 + 1);
        var v11 = Cell(x0 + 1, y0 + 1);
        var a = v00 + (v10 - v00) * tx;
        var b = v01 + (v11 - v01) * tx;
        return a + (b - a) * ty;
    }

    /// <summary>True when every cell is exactly 1.</summary>
    public bool IsUniform
    {
        get
        {
            // The comparison is exact, so a cell decoded as 254/255 already makes the map
            // non-uniform.
            foreach (var c in _cells)
                if (c != 1f)
                    return false;
            return true;
        }
    }

    public static (int CellsX, int CellsY) GridFor(int sourceWidth, int sourceHeight)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeight, 1);

        // Ceiling division, so 1000 px gives 63 cells.
        var cellsX = Math.Max(1, (sourceWidth + CellSize - 1) / CellSize);
        var cellsY = Math.Max(1, (sourceHeight + CellSize - 1) / CellSize);

        // Per-axis floor of MinimumCells, bounded by source size.
        cellsX = Math.Min(sourceWidth, Math.Max(cellsX, Math.Min(MinimumCells, sourceWidth)));
        cellsY = Math.Min(sourceHeight, Math.Max(cellsY, Math.Min(MinimumCells, sourceHeight)));

        // Width 1000 gives 63 cells, raised to 64. Width 40 gives 3, raised to 40, one cell per
        // pixel. An axis never has more cells than pixels.
        return (cellsX, cellsY);
    }
}
