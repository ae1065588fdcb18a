namespace SytaRio.Astro.Imaging;

/// <summary>
/// A bit mask over a stacker canvas, one bit per pixel. Eight megapixels costs one megabyte rather
/// than the eight a byte per flag would.
/// </summary>
public sealed class FrameMask
{
    private const int BitsPerWord = 64;
    private readonly ulong[] _words;
    private int _marked;

    /// <summary>Allocates an all-clear mask. Both dimensions must be at least one.</summary>
    public FrameMask(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        Width = width;
        Height = height;
        // The word count is rounded up to whole words and computed in long, so 65 pixels need two
        // words.
        _words = new ulong[(((long)width * height) + BitsPerWord - 1) / BitsPerWord];
    }

    /// <summary>Mask width in pixels.</summary>
    public int Width { get; }

    /// <summary>Mask height in pixels.</summary>
    public int Height { get; }

    /// <summary>Number of set bits. Accumulated as pixels are marked, so asking is free.</summary>
    public int MarkedCount => _marked;

    /// <summary>Fraction of the canvas covered.</summary>
    public double MarkedFraction => (double)_marked / ((long)Width * Height);

    /// <summary>True when nothing has been marked.</summary>
    public bool IsEmpty => _marked == 0;

    /// <summary>
    /// Sets the bit at one pixel. Out-of-range coordinates are ignored, and a bit already set is not
    /// counted again.
    /// </summary>
    public void Mark(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
        {
            return;
        }

        // A long index keeps y·Width from overflowing on large canvases.
        var index = ((long)y * Width) + x;
        var word = index / BitsPerWord;
        var bit = 1UL << (int)(index % BitsPerWord);
        // Skipping a bit that is already set keeps _marked equal to the number of set bits. Dilate
        // relies on this because its neighbourhoods overlap.
        if ((_words[word] & bit) != 0)
        {
            return;
        }

        _words[word] |= bit;
        _marked++;
    }

    /// <summary>Reports whether one pixel has been marked.</summary>
    public bool IsMarked(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
        {
            return false;
        }

        var index = ((long)y * Width) + x;
        // The test runs on the signed reinterpretation; bit 63 still compares as non-zero.
        return ((long)_words[index / BitsPerWord] & (1L << (int)(index % BitsPerWord))) != 0;
    }

    /// <summary>Reports whether a real-valued position lands on a marked pixel.</summary>
    public bool Covers(double x, double y) => IsMarked((int)Math.Round(x, MidpointRounding.AwayFromZero),
        (int)Math.Round(y, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Expands the mask by a square neighbourhood into a new mask. Returns this mask for a non-positive
    /// radius or when nothing is marked.
    /// </summary>
    public FrameMask Dilate(int radius)
    {
        // Returning this shares the instance, so callers cannot assume they get a distinct mask.
        if (radius <= 0 || IsEmpty)
        {
            return this;
        }

        // This mask is read while a new one is written, so bits set during this pass do not spread
        // further. A radius of 1 grows each marked pixel to a 3x3 block, and Mark clips it at the
        // edges.
        var dilated = new FrameMask(Width, Height);
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                if (!IsMarked(x, y))
                {
                    continue;
                }

                for (var dy = -radius; dy <= radius; dy++)
                {
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        dilated.Mark(x + dx, y + dy);
                    }
                }
            }
        }

        return dilated;
    }
}
