using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>Star shape averaged over a grid of cells across the frame, for showing how focus falls away towards the edges.</summary>
public sealed class PsfField
{
    private readonly StarShape[] _cells;

    private PsfField(StarShape[] cells, int cellsX, int cellsY, int width, int height, StarShape median)
    {
        _cells = cells;
        CellsX = cellsX;
        CellsY = cellsY;
        Width = width;
        Height = height;
        Median = median;
    }

    public int CellsX { get; }
    public int CellsY { get; }
    public int Width { get; }
    public int Height { get; }
    public StarShape Median { get; }
    public int MeasuredCells { get; private init; }

    /// <summary>
    /// Saturated stars and failed fits are left out. A cell with fewer than minimumPerCell stars
    /// takes the frame-wide median instead of a noisy local value.
    /// </summary>
    public static PsfField Measure(FloatPlane plane, BackgroundModel background, StarField stars, int cellsX = 4, int cellsY = 6, int minimumPerCell = 12, System.Threading.CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(stars);

        // At least one cell is kept on each axis, so the cell index arithmetic never divides by
        // zero.
        cellsX = Math.Max(1, cellsX);
        cellsY = Math.Max(1, cellsY);
        var buckets = new List<StarShape>[cellsX * cellsY];
        for (var i = 0; i < buckets.Length; i++) buckets[i] = [];

        var all = new List<StarShape>(stars.Count);
        foreach (var star in stars)
        {
            ct.ThrowIfCancellationRequested();
            if (star.Saturated) continue;
            var shape = PsfFitter.Fit(plane, background, star);
            if (shape is null || !double.IsFinite(shape.FwhmMajor) || !double.IsFinite(shape.FwhmMinor)
                || shape.FwhmMajor <= 0 || shape.FwhmMinor <= 0)
            {
                continue;
            }

            all.Add(shape);
            // With X of 1500, a width of 6000 and 4 cells, the star falls in cell 1. The clamp
            // catches positions on or beyond the frame's edge.
            var cx = Math.Clamp((int)(star.X * cellsX / plane.Width), 0, cellsX - 1);
            var cy = Math.Clamp((int)(star.Y * cellsY / plane.Height), 0, cellsY - 1);
            // Cells are stored row by row.
            buckets[cy * cellsX + cx].Add(shape);
        }

        // With no fitted stars this is a round 1 px placeholder and MeasuredCells stays 0.
        var median = Middle(all);
        var shapes = new StarShape[cellsX * cellsY];
        var measuredCells = 0;
        for (var i = 0; i < shapes.Length; i++)
        {
            if (buckets[i].Count >= minimumPerCell)
            {
                shapes[i] = Middle(buckets[i]);
                measuredCells++;
            }
            else
            {
                shapes[i] = median;
            }
        }

        return new PsfField(shapes, cellsX, cellsY, plane.Width, plane.Height, median) { MeasuredCells = measuredCells };
    }

    /// <summary>The measured shape at <paramref name="x"/>, <paramref name="y"/>, blended between neighbouring cells so that the field varies smoothly rather than stepping at the boundaries.</summary>
    public StarShape At(double x, double y)
    {
        // Cells behave as a grid of control points: each answer is a position-weighted blend of the four cells that surround it.
        var gx = (x + 0.5) * CellsX / Width - 0.5;
        var gy = (y + 0.5) * CellsY / Height - 0.5;
        var x0 = (int)Math.Floor(gx);
        var y0 = (int)Math.Floor(gy);
        var tx = gx - x0;
        var ty = gy - y0;

        var a = Cell(x0, y0);
        var b = Cell(x0 + 1, y0);
        var c = Cell(x0, y0 + 1);
        var d = Cell(x0 + 1, y0 + 1);

        // The four weights always sum to 1.
        var wa = (1 - tx) * (1 - ty);
        var wb = tx * (1 - ty);
        var wc = (1 - tx) * ty;
        var wd = tx * ty;

        var fwhmMajor = a.FwhmMajor * wa + b.FwhmMajor * wb + c.FwhmMajor * wc + d.FwhmMajor * wd;
        var fwhmMinor = a.FwhmMinor * wa + b.FwhmMinor * wb + c.FwhmMinor * wc + d.FwhmMinor * wd;

        // Blending angles through sine and cosine keeps 85° and -85° from meeting at 0°, which would be nothing like either value.
        var s2 = Math.Sin(2 * Radians(a)) * wa + Math.Sin(2 * Radians(b)) * wb + Math.Sin(2 * Radians(c)) * wc + Math.Sin(2 * Radians(d)) * wd;
        var c2 = Math.Cos(2 * Radians(a)) * wa + Math.Cos(2 * Radians(b)) * wb + Math.Cos(2 * Radians(c)) * wc + Math.Cos(2 * Radians(d)) * wd;
        // Halving the doubled angle returns an axis in (-90, 90].
        var angle = 0.5 * Math.Atan2(s2, c2) * 180.0 / Math.PI;

        // Eccentricity is recomputed from the blended widths so that it stays consistent with
        // them.
        var eccentricity = fwhmMajor > 0 ? Math.Sqrt(Math.Max(0, 1 - fwhmMinor * fwhmMinor / (fwhmMajor * fwhmMajor))) : 0;
        return new StarShape(fwhmMajor, fwhmMinor, eccentricity, angle);
    }

    private static double Radians(StarShape shape) => shape.PositionAngleDegrees * Math.PI / 180.0;

    private StarShape Cell(int x, int y) => _cells[Math.Clamp(y, 0, CellsY - 1) * CellsX + Math.Clamp(x, 0, CellsX - 1)];

    /// <summary>The shape most stars in <paramref name="shapes"/> resemble, which shrugs off a tail or two better than an average does. Size is the median; angle is the mean direction.</summary>
    private static StarShape Middle(List<StarShape> shapes)
    {
        // An empty list gives a round 1 px shape so that callers always get finite widths.
        if (shapes.Count == 0) return new StarShape(1, 1, 0, 0);
        var major = shapes.Select(s => s.FwhmMajor).Order().ToArray();
        var minor = shapes.Select(s => s.FwhmMinor).Order().ToArray();
        var sin = 0.0;
        var cos = 0.0;
        foreach (var s in shapes)
        {
            var a = 2 * Radians(s);
            // Each angle is weighted by eccentricity, so near-round stars, whose angle is mostly
            // noise, barely sway the direction.
            sin += Math.Sin(a) * s.Eccentricity;
            cos += Math.Cos(a) * s.Eccentricity;
        }
        // For an even count this takes the upper middle element rather than averaging the two.
        var fwhmMajor = major[major.Length / 2];
        var fwhmMinor = minor[minor.Length / 2];
        return new StarShape(fwhmMajor, fwhmMinor, fwhmMajor > 0 ? Math.Sqrt(Math.Max(0, 1 - fwhmMinor * fwhmMinor / (fwhmMajor * fwhmMajor))) : 0, 0.5 * Math.Atan2(sin, cos) * 180.0 / Math.PI);
    }
}

/// <summary>An elliptical Gaussian fitted to a star's intensity distribution.</summary>
/// <param name="FwhmMajor">Width across the stretched axis, in pixels.</param>
/// <param name="FwhmMinor">Width across the short axis, in pixels.</param>
/// <param name="Eccentricity">0 is round, approaching 1 is a thin line. Trailing mounts and tilted sensors stretch stars into this.</param>
/// <param name="PositionAngleDegrees">The angle of the stretched axis, folded into (-90, 90] because a line has no direction.</param>
public sealed record StarShape(double FwhmMajor, double FwhmMinor, double Eccentricity, double PositionAngleDegrees)
{
    /// <summary>FWHM averaged across the ellipse.</summary>
    public double Fwhm => 0.5 * (FwhmMajor + FwhmMinor);
}
