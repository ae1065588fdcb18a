using SytaRio.Astro.Imaging;

namespace SytaRio.Tests.Astro;

/// <summary>Noisy synthetic frames with Gaussian stars at known places, for the astro tests.</summary>
internal static class SyntheticSky
{
    /// <summary>A fixed, irregular star field (no three stars in a regular pattern).</summary>
    public static (double X, double Y, double Flux)[] Field(int count, int width, int height, int seed)
    {
        var random = new Random(seed);
        var stars = new List<(double, double, double)>();
        while (stars.Count < count)
        {
            double x = 20 + (random.NextDouble() * (width - 40));
            double y = 20 + (random.NextDouble() * (height - 40));
            // Stars kept apart so none blend into a neighbour.
            if (stars.Any(s => Math.Abs(s.Item1 - x) < 12 && Math.Abs(s.Item2 - y) < 12)) continue;
            stars.Add((x, y, 4000 + (random.NextDouble() * 20000)));
        }

        return [.. stars];
    }

    /// <summary>Renders the stars shifted by (dx, dy) over a sky of 1000 with noise of sigma 5.</summary>
    public static FloatPlane Render(int width, int height, IEnumerable<(double X, double Y, double Flux)> stars,
        double dx = 0, double dy = 0, int noiseSeed = 1)
    {
        var plane = FloatPlane.Allocate(width, height);
        var random = new Random(noiseSeed);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Box-Muller normal noise.
                double u1 = 1.0 - random.NextDouble(), u2 = random.NextDouble();
                plane[x, y] = (float)(1000 + (5 * Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2)));
            }
        }

        const double sigma = 1.5;
        foreach (var (sx, sy, flux) in stars)
        {
            double cx = sx + dx, cy = sy + dy;
            double peak = flux / (2 * Math.PI * sigma * sigma);
            for (int y = (int)cy - 8; y <= (int)cy + 8; y++)
            {
                for (int x = (int)cx - 8; x <= (int)cx + 8; x++)
                {
                    if (x < 0 || y < 0 || x >= width || y >= height) continue;
                    double r2 = ((x - cx) * (x - cx)) + ((y - cy) * (y - cy));
                    plane[x, y] += (float)(peak * Math.Exp(-r2 / (2 * sigma * sigma)));
                }
            }
        }

        return plane;
    }
}
