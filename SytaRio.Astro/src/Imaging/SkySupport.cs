using System;
using System.Collections.Generic;
namespace SytaRio.Astro.Imaging;

/// <summary>
/// Where the sky is, as a support a derivation's corrections are weighted by.
/// </summary>
/// <remarks>
/// <para>
/// The one earlier statement: background is measured in sky cells, but every
/// correction built from that measurement—the flat model, the chromatic background,
/// the blend gain—addresses full resolution. <see cref="At"/> answers "is there sky
/// at this image pixel" by interpolating the cell grid's own soft sky values and
/// clamping at the grid edge, so a cell that is confidently sky vouches for its whole
/// cell and a corner sampled as nebula or precipitation and rejected vouches for
/// nothing, while the full-resolution field those cells were measured from can be
/// present, plausible and trustworthy—or the reverse.
/// </para>
/// <para>
/// A single shared answer rather than per-consumer: every derivation that weights by
/// the support of a measurement must agree about where the measurement holds, or the
/// correction the model apportions away and the correction the frame receives are not
/// the same correction. The grid's cells are carried across as floats rather than the
/// internal sky result, because a floor the consumers verified against must be the
/// frame's actual trust and not a second fraction the derivations invent—the same rule
/// that kept <see cref="CellReference"/> results carrying the yard's own numbers.
/// </para>
/// <para>
/// Soften once, at the cell boundary: successive consumers rectifying the floats they
/// are handed is how a hard edge gets re-applied to the "smooth" statement twice.
/// </para>
/// </remarks>
public sealed class SkySupport
{
    private readonly float[] _cells;

    private readonly int _cellsX;

    private readonly int _cellsY;

    private readonly int _cellSize;

    private SkySupport(float[] cells, int cellsX, int cellsY, int cellSize)
    {
        _cells = cells;
        _cellsX = cellsX;
        _cellsY = cellsY;
        _cellSize = cellSize;
    }


    /// <summary>
    /// The support of a grid that is uniformly sky or uniformly not, or that cannot be
    /// given real dimensions—where there is no field to weight and every consumer must
    /// identify to the single measured reference, never because it was weighted.
    /// </summary>
    public static SkySupport Everywhere { get; } = new SkySupport([1f], 1, 1, 1);


    /// <summary>
    /// Whether the support is one answer everywhere—nothing was judged, or the field
    /// agreed—so a consumer identifies to the reference rather than interpolating.
    /// </summary>
    public bool IsUniform => _cells.Length == 1;


    /// <summary>
    /// Reads a cell grid's sky decisions as a support, softening across a cell and
    /// again across the whole, so support becomes a gradient rather than a step in
    /// either direction—the grid's own boundary is its own cell boundary and otherwise
    /// builds and deletes corrections at the same place.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="isSky"/> counts sky decisions—the derivation's measurement
    /// yards—not finished cells: a cell cut from a measurement verified free of
    /// gradient carries the yard into its value, and a correction apportioned between
    /// two frames needs the same weight on both, whereas two derivations are free to
    /// rest on different sets of cells.
    /// </para>
    /// <para>An empty or disagreeing grid is <see cref="Everywhere"/>.</para>
    /// </remarks>
    public static SkySupport From(IReadOnlyList<bool> isSky,
                                  int cellsX,
                                  int cellsY,
                                  int cellSize,
                                  int softness = 2)
    {
        ArgumentNullException.ThrowIfNull(isSky);

        // Too few flags for the stated grid, or any dimension below one, gives the uniform support
        // rather than a partial grid.
        if (cellsX < 1 || cellsY < 1 || cellSize < 1 || isSky.Count < (cellsX * cellsY))
        {
            return Everywhere;
        }

        bool allSky = true;

        bool allNot = true;

        // Only the first cellsX × cellsY flags are read; any extra entries are ignored.
        for (int i = 0; i < (cellsX * cellsY); i++)
        {
            if (isSky[i])
            {
                allNot = false;
            }
            else
            {
                allSky = false;
            }
        }

        // A grid that is all one answer carries no field, so it collapses to the same single cell
        // a failed grid gives.
        if (allSky || allNot)
        {
            return Everywhere;
        }

        var cells = new float[cellsX * cellsY];

        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = isSky[i] ? 1f : 0f;
        }

        // A softness of zero or below keeps the hard 0/1 cells.
        if (softness > 0)
        {
            // Repeated so the result is the box's profile rather than its axes alone:
            // twice is enough to leave no plateau, and is exactly how the background
            // grid smooths sky cells already, so support and field soften alike.
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass is a separable box 2 × softness + 1 cells wide. For example softness 2
                // turns a lone sky cell among non-sky cells into 0.2 after one row pass.
                cells = BlurRows(cells, cellsX, cellsY, softness);
                cells = BlurColumns(cells, cellsX, cellsY, softness);
            }
        }

        return new SkySupport(cells, cellsX, cellsY, cellSize);
    }


    /// <summary>The support at one linear full-resolution pixel, in 0..1.</summary>
    /// <remarks>
    /// Interpolated between cell centres, so a pixel well inside a sky cell reads its
    /// value and one outside reads what the cell says is outside; clamped at the grid
    /// edge, which for a frame's grid is the frame's edge.
    /// </remarks>
    public double At(int x, int y)
    {
        if (IsUniform)
        {
            return 1.0;
        }

        // Cell centres sit at (i + 0.5) × cellSize. For example with cellSize 64, pixel 31 gives
        // gx ≈ −0.008 and floor −1; both neighbours then clamp to cell 0, so pixels within half a
        // cell of the edge read the edge cell.
        double gx = ((x + 0.5) / _cellSize) - 0.5;
        double gy = ((y + 0.5) / _cellSize) - 0.5;

        int cellX = (int)Math.Floor(gx);
        int cellY = (int)Math.Floor(gy);
        double tx = gx - cellX;
        double ty = gy - cellY;

        float a = Cell(cellX, cellY);
        float b = Cell(cellX + 1, cellY);
        float c = Cell(cellX, cellY + 1);
        float d = Cell(cellX + 1, cellY + 1);

        double top = a + ((b - a) * tx);
        double bottom = c + ((d - c) * tx);

        // Bilinear blends of values already in 0..1 stay there, and the clamp holds the documented
        // range against float rounding.
        return Math.Clamp(top + ((bottom - top) * ty), 0.0, 1.0);
    }


    private float Cell(int x, int y)
    {
        // Clamping repeats the border cell, which is what the edge-flat response described for At
        // rests on.
        int cx = Math.Clamp(x, 0, _cellsX - 1);
        int cy = Math.Clamp(y, 0, _cellsY - 1);

        return _cells[(cy * _cellsX) + cx];
    }


    private static float[] BlurRows(float[] cells, int cellsX, int cellsY, int radius)
    {
        var output = new float[cells.Length];

        for (int y = 0; y < cellsY; y++)
        {
            for (int x = 0; x < cellsX; x++)
            {
                float sum = 0;
                int count = 0;

                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Out-of-range neighbours repeat the edge cell instead of being skipped, so
                    // count is always 2r + 1 and an edge cell is weighted toward its own value.
                    sum += cells[(y * cellsX) + Math.Clamp(x + dx, 0, cellsX - 1)];
                    count++;
                }

                output[(y * cellsX) + x] = sum / count;
            }
        }

        return output;
    }


    private static float[] BlurColumns(float[] cells, int cellsX, int cellsY, int radius)
    {
        var output = new float[cells.Length];

        for (int y = 0; y < cellsY; y++)
        {
            for (int x = 0; x < cellsX; x++)
            {
                float sum = 0;
                int count = 0;

                for (int dy = -radius; dy <= radius; dy++)
                {
                    // Same clamped box as BlurRows on the other axis; the outputs are fresh
                    // arrays, so no pass reads its own partial result.
                    sum += cells[(Math.Clamp(y + dy, 0, cellsY - 1) * cellsX) + x];
                    count++;
                }

                output[(y * cellsX) + x] = sum / count;
            }
        }

        return output;
    }
}
