namespace SytaRio.Astro.Imaging;

/// <summary>
/// A single-channel amplitude plane in stacker-linear units.
/// </summary>
public sealed class FloatPlane
{
    /// <summary>
    /// Callers have already checked that data holds exactly width·height samples.
    /// </summary>
    private FloatPlane(float[] data, int width, int height)
    {
        Data = data;
        Width = width;
        Height = height;
    }

    /// <summary>Backing samples in row-major order. Exposed so hot loops slice once per row.</summary>
    public float[] Data { get; }

    /// <summary>Plane width.</summary>
    public int Width { get; }

    /// <summary>Plane height.</summary>
    public int Height { get; }

    /// <summary>Total sample count.</summary>
    public int SampleCount => Width * Height;

    /// <summary>Allocates a zeroed plane.</summary>
    public static FloatPlane Allocate(int width, int height)
    {
        ValidateShape(width, height);
        // checked turns a product beyond int range into an OverflowException instead of a wrapped,
        // too-small array.
        return new FloatPlane(new float[checked(width * height)], width, height);
    }

    /// <summary>Wraps existing samples without copying, which matters for full-frame images.</summary>
    public static FloatPlane Wrap(float[] data, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(data);
        ValidateShape(width, height);
        var required = checked(width * height);
        if (data.Length != required)
        {
            throw new ArgumentException(
                $"A {width}x{height} plane needs exactly {required} samples, got {data.Length}.",
                nameof(data));
        }

        // The plane shares the caller's array, so later writes through either side are seen by
        // both.
        return new FloatPlane(data, width, height);
    }

    /// <summary>One row as a span over <see cref="Data"/>.</summary>
    public Span<float> Row(int y)
    {
        // The unsigned compare rejects negative rows in the same test.
        if ((uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, $"Row is outside 0..{Height - 1}.");
        }

        return Data.AsSpan(y * Width, Width);
    }

    /// <summary>Reads or writes one sample with strict bounds.</summary>
    public float this[int x, int y]
    {
        get
        {
            if ((uint)x >= (uint)Width)
            {
                throw new ArgumentOutOfRangeException(nameof(x), x, $"X is outside 0..{Width - 1}.");
            }

            if ((uint)y >= (uint)Height)
            {
                throw new ArgumentOutOfRangeException(nameof(y), y, $"Y is outside 0..{Height - 1}.");
            }

            return Data[(y * Width) + x];
        }
        set
        {
            if ((uint)x >= (uint)Width)
            {
                throw new ArgumentOutOfRangeException(nameof(x), x, $"X is outside 0..{Width - 1}.");
            }

            if ((uint)y >= (uint)Height)
            {
                throw new ArgumentOutOfRangeException(nameof(y), y, $"Y is outside 0..{Height - 1}.");
            }

            Data[(y * Width) + x] = value;
        }
    }

    /// <summary>Reads a sample clamped to the nearest edge.</summary>
    public float SampleClamped(int x, int y)
    {
        if (x < 0)
        {
            x = 0;
        }
        else if (x >= Width)
        {
            x = Width - 1;
        }

        if (y < 0)
        {
            y = 0;
        }
        else if (y >= Height)
        {
            y = Height - 1;
        }

        // Width and Height are at least one, so the clamped index always lands inside Data.
        return Data[(y * Width) + x];
    }

    /// <summary>
    /// Reads a sample mirrored at the borders, so a site at the edge takes its neighbour from inside the frame.
    /// </summary>
    public float SampleMirrored(int x, int y)
    {
        return Data[(Mirror(y, Height) * Width) + Mirror(x, Width)];
    }

    private static int Mirror(int value, int size)
    {
        // A single-sample axis has no reflection period, so every coordinate maps to 0.
        if (size == 1)
        {
            return 0;
        }

        // The edge sample is not repeated. For size 5 the period is 8, so -1 maps to 1 and 5 maps
        // to 3.
        var period = 2 * (size - 1);
        value %= period;
        if (value < 0)
        {
            value += period;
        }

        return value <= size - 1 ? value : period - value;
    }

    private static void ValidateShape(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
    }

    public override string ToString() => $"FloatPlane {Width}x{Height}";
}
