namespace SytaRio.Astro.Fits;

/// <summary>
/// A complete FITS file: its header/data units in stream order.
///
/// For a stacking input the image is the <see cref="Primary" /> HDU itself (every
/// capture from a camera or capture program lives there); extensions can carry associated images
/// (BPM, weight, diagnostics) and must be skipped explicitly by callers that only want the frame.
/// </summary>
public sealed class FitsFile
{
    /// <summary>
    /// Primary indexes element 0, so the list must hold at least one HDU.
    /// </summary>
    internal FitsFile(IReadOnlyList<FitsHdu> hdus, long streamLength)
    {
        Hdus = hdus;
        StreamLength = streamLength;
    }

    /// <summary>Every header/data unit in stream order; index 0 is the primary HDU.</summary>
    public IReadOnlyList<FitsHdu> Hdus { get; }

    /// <summary>The primary HDU (index 0), which always exists.</summary>
    public FitsHdu Primary => Hdus[0];

    /// <summary>The total stream length the reader observed, in bytes.</summary>
    public long StreamLength { get; }

    /// <summary>
    /// The first HDU that is a plain image, which for a stacking input is the primary HDU (every
    /// capture from a camera or capture program lives there). <see langword="null" /> when no HDU
    /// is a plain image.
    /// </summary>
    public FitsHdu? PrimaryImage
    {
        get
        {
            // Stream order is kept. When the primary HDU has no data array, the first image
            // extension is returned instead.
            foreach (var hdu in Hdus)
            {
                if (hdu.IsImage)
                    return hdu;
            }

            // No HDU qualifies as a plain image (too few axes, empty data, or a table). TryOpen
            // then gets null from here.
            return null;
        }
    }

    /// <summary>
    /// <c>true</c> when <see cref="PrimaryImage" /> is non-<see langword="null" />, that is, a plain
    /// image is present.
    /// </summary>
    public bool HasImage => PrimaryImage is not null;
}
