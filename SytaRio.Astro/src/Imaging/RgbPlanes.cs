namespace SytaRio.Astro.Imaging;

/// <summary>An RGB frame as three equally sized linear planes.</summary>
public sealed record RgbPlanes(FloatPlane Red, FloatPlane Green, FloatPlane Blue)
{
    /// <summary>Shared width of the three planes.</summary>
    public int Width => Red.Width;

    /// <summary>Shared height of the three planes.</summary>
    public int Height => Red.Height;
}

/// <summary>Reconstructs colour from a mosaic.</summary>
public static class Debayer
{
    /// <summary>
    /// Halves a CFA frame by turning each 2×2 quad into one colour pixel: red and blue are taken as
    /// measured and the greens are averaged.
    /// </summary>
    /// <param name="cfa">The mosaic.</param>
    /// <param name="pattern">The mosaic's 2×2 colour arrangement.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The three half-size planes.</returns>
    public static RgbPlanes HalfSize(FloatPlane cfa, CfaPattern pattern, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cfa);
        // Integer halving drops an odd last column or row of the mosaic, so a 5x3 frame gives 2x1
        // planes.
        var width = cfa.Width / 2;
        var height = cfa.Height / 2;
        if (width < 1 || height < 1)
        {
            throw new ArgumentException($"A {cfa.Width}x{cfa.Height} mosaic is too small to halve.", nameof(cfa));
        }

        var red = FloatPlane.Allocate(width, height);
        var green = FloatPlane.Allocate(width, height);
        var blue = FloatPlane.Allocate(width, height);
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var sourceY = y * 2;
            // The slice starts at an even mosaic row and covers it and the row below. Because
            // height is the halved count, that second row always exists.
            HalfSizeRow(cfa.Data.AsSpan(sourceY * cfa.Width, 2 * cfa.Width), cfa.Width, sourceY, pattern,
                red.Row(y), green.Row(y), blue.Row(y));
        }

        return new RgbPlanes(red, green, blue);
    }

    /// <summary>
    /// One half-size row from the two mosaic rows it replaces. <paramref name="pair"/> holds both source
    /// rows contiguously (2·<paramref name="sourceWidth"/> samples). An empty output span is skipped.
    /// </summary>
    public static void HalfSizeRow(
        ReadOnlySpan<float> pair, int sourceWidth, int sourceY, CfaPattern pattern,
        Span<float> red = default, Span<float> green = default, Span<float> blue = default)
    {
        if (pair.Length < 2 * sourceWidth)
        {
            throw new ArgumentException("Two full mosaic rows are needed.", nameof(pair));
        }

        // Output is limited to the shortest non-empty span, so a caller can ask for one or two
        // planes by passing empty spans for the rest.
        var width = sourceWidth / 2;
        if (!red.IsEmpty)
        {
            width = Math.Min(width, red.Length);
        }

        if (!green.IsEmpty)
        {
            width = Math.Min(width, green.Length);
        }

        if (!blue.IsEmpty)
        {
            width = Math.Min(width, blue.Length);
        }

        for (var x = 0; x < width; x++)
        {
            // sourceX is always even, and sourceY is the absolute mosaic row, so each quad is
            // looked up in the pattern at its true phase.
            var sourceX = x * 2;
            var redSample = 0.0f;
            var blueSample = 0.0f;
            var greenSum = 0.0f;
            var greens = 0;
            for (var dy = 0; dy < 2; dy++)
            {
                for (var dx = 0; dx < 2; dx++)
                {
                    var value = pair[(dy * sourceWidth) + sourceX + dx];
                    // The quad is read in scan order. A later red or blue sample in the same quad
                    // replaces an earlier one, and any sample that is neither red nor blue counts
                    // as green.
                    switch (pattern.ColorAt(sourceX + dx, sourceY + dy))
                    {
                        case CfaColor.Red:
                            redSample = value;
                            break;
                        case CfaColor.Blue:
                            blueSample = value;
                            break;
                        default:
                            greenSum += value;
                            greens++;
                            break;
                    }
                }
            }

            if (!red.IsEmpty)
            {
                red[x] = redSample;
            }

            if (!green.IsEmpty)
            {
                // A quad with no green sample gives zero rather than dividing by zero.
                green[x] = greens > 0 ? greenSum / greens : 0.0f;
            }

            if (!blue.IsEmpty)
            {
                blue[x] = blueSample;
            }
        }
    }

    /// <summary>
    /// Bilinear demosaic at full size. Every sample keeps its measured colour; missing colours come from
    /// averaging the orthogonal or diagonal neighbours that carry them.
    /// </summary>
    /// <param name="ct">A cancellation token.</param>
    public static RgbPlanes Bilinear(FloatPlane cfa, CfaPattern pattern, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cfa);
        var width = cfa.Width;
        var height = cfa.Height;
        var red = FloatPlane.Allocate(width, height);
        var green = FloatPlane.Allocate(width, height);
        var blue = FloatPlane.Allocate(width, height);
        // Cancellation is checked once per row, not once per sample.
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var redRow = red.Row(y);
            var greenRow = green.Row(y);
            var blueRow = blue.Row(y);
            for (var x = 0; x < width; x++)
            {
                var value = cfa[x, y];
                switch (pattern.ColorAt(x, y))
                {
                    // Mirrored sampling keeps border sites correct. The neighbour at x = -1 is
                    // read from x = 1, which sits at the same place in the 2x2 pattern, so an edge
                    // site still averages samples of the wanted colour. Clamping would read the
                    // site itself instead.
                    case CfaColor.Red:
                        redRow[x] = value;
                        greenRow[x] = AverageOrthogonal(cfa, x, y);
                        blueRow[x] = AverageDiagonal(cfa, x, y);
                        break;
                    case CfaColor.Blue:
                        blueRow[x] = value;
                        greenRow[x] = AverageOrthogonal(cfa, x, y);
                        redRow[x] = AverageDiagonal(cfa, x, y);
                        break;
                    default:
                        // Green sites share their horizontal neighbours' colour with whichever of red or
                        // blue this row carries and their vertical neighbours' with the other.
                        greenRow[x] = value;
                        // The site to the right tells which of red or blue runs along this row.
                        var rowColor = pattern.ColorAt(x + 1, y);
                        var horizontal = AverageHorizontal(cfa, x, y);
                        var vertical = AverageVertical(cfa, x, y);
                        redRow[x] = rowColor == CfaColor.Red ? horizontal : vertical;
                        blueRow[x] = rowColor == CfaColor.Red ? vertical : horizontal;
                        break;
                }
            }
        }

        return new RgbPlanes(red, green, blue);
    }

    /// <summary>
    /// These averages assume the neighbours they read carry the missing colour, which holds for a
    /// 2x2 repeating pattern.
    /// </summary>
    private static float AverageHorizontal(FloatPlane plane, int x, int y) =>
        0.5f * (plane.SampleMirrored(x - 1, y) + plane.SampleMirrored(x + 1, y));

    private static float AverageVertical(FloatPlane plane, int x, int y) =>
        0.5f * (plane.SampleMirrored(x, y - 1) + plane.SampleMirrored(x, y + 1));

    private static float AverageOrthogonal(FloatPlane plane, int x, int y) =>
        0.25f * (plane.SampleMirrored(x - 1, y) + plane.SampleMirrored(x + 1, y) + plane.SampleMirrored(x, y - 1) +
                 plane.SampleMirrored(x, y + 1));

    private static float AverageDiagonal(FloatPlane plane, int x, int y) =>
        0.25f * (plane.SampleMirrored(x - 1, y - 1) + plane.SampleMirrored(x + 1, y - 1) +
                 plane.SampleMirrored(x - 1, y + 1) + plane.SampleMirrored(x + 1, y + 1));
}
