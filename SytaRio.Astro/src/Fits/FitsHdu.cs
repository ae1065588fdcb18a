namespace SytaRio.Astro.Fits;

/// <summary>
/// One FITS header/data unit: a parsed <see cref="FitsHeader" /> plus the location of its data
/// array within the file.
///
/// This type does not hold the data. It exposes the addressing information and the scaling
/// keywords; pixel decoding is a separate layer that plugs in behind
/// <see cref="DataOffset" /> / <see cref="DataLength" />.
/// </summary>
public sealed class FitsHdu
{
    /// <summary>
    /// Nothing is checked here: axes, offsets and BITPIX are stored as given. BytesPerSample,
    /// IsImage, Width and Height read them directly.
    /// </summary>
    internal FitsHdu(
        int index,
        FitsHeader header,
        long headerOffset,
        long dataOffset,
        long dataLength,
        int bitPix,
        IReadOnlyList<long> axes,
        string? xtension)
    {
        Index = index;
        Header = header;
        HeaderOffset = headerOffset;
        DataOffset = dataOffset;
        DataLength = dataLength;
        BitPix = bitPix;
        Axes = axes;
        Xtension = xtension;

        // The scaling keywords are read once. Physical value = BZero + BScale × stored. Example: a
        // stored int16 of -32768 with BZERO 32768 and BSCALE 1 gives 0.
        BZero = header.GetDoubleOrDefault("BZERO", 0);
        // A BSCALE that is missing or not a finite real falls back to 1, leaving stored values
        // unscaled.
        BScale = header.GetDoubleOrDefault("BSCALE", 1);
        // Read through TryGetInt64, so a whole-valued real such as "32767." is accepted. A
        // fractional value leaves Blank null.
        Blank = header.TryGetInt64("BLANK", out var blank) ? blank : null;
    }

    /// <summary>Zero-based position of this HDU in <see cref="FitsFile.Hdus" />.</summary>
    public int Index { get; }

    /// <summary>The parsed header, including its position and kind.</summary>
    public FitsHeader Header { get; }

    /// <summary>File offset of the first header byte (always a multiple of 2880).</summary>
    public long HeaderOffset { get; }

    /// <summary>File offset of the first data byte (always a multiple of 2880).</summary>
    public long DataOffset { get; }

    /// <summary>Length of the data <em>array</em> in bytes, excluding the padding to a block boundary.</summary>
    public long DataLength { get; }

    /// <summary>Length of the data array including its padding, i.e. the distance to the next HDU.</summary>
    public long PaddedDataLength => FitsHeaderReader.PadToBlock(DataLength);

    /// <summary>The raw <c>BITPIX</c> code: 8 / 16 / 32 / 64 integer, -32 / -64 IEEE float.</summary>
    public int BitPix { get; }

    /// <summary>
    /// <c>NAXISn</c> in file order, axis 1 first. Empty when there is no data array
    /// (<c>NAXIS = 0</c>, e.g. a bare primary HDU or a pure keyword extension).
    /// </summary>
    public IReadOnlyList<long> Axes { get; }

    /// <summary><c>NAXIS</c>, which is zero when this HDU carries no data array.</summary>
    public int AxisCount => Axes.Count;

    /// <summary>
    /// The <c>XTENSION</c> value (<c>IMAGE</c>, <c>BINTABLE</c>, <c>TABLE</c>, possibly with a
    /// trailing space), or <c>null</c> for the primary HDU and groups extensions.
    /// </summary>
    public string? Xtension { get; }

    /// <summary>The <c>BZERO</c> offset applied to stored values; 0 when absent.</summary>
    public double BZero { get; }

    /// <summary>The <c>BSCALE</c> factor applied to stored values; 1 when absent.</summary>
    public double BScale { get; }

    /// <summary>The <c>BLANK</c> value marking undefined integer pixels, or <c>null</c> when absent.</summary>
    public long? Blank { get; }

    /// <summary>True for the primary HDU, which always exists and carries the original frame.</summary>
    public bool IsPrimary => Index == 0;

    /// <summary>
    /// True when this HDU is a plain image array: the primary HDU or an <c>XTENSION = 'IMAGE'</c>
    /// extension with at least two axes and a non-empty data array.
    ///
    /// Tables, compressed images and null HDUs are not images in this sense.
    /// </summary>
    public bool IsImage
        => (Xtension is null || string.Equals(Xtension, "IMAGE", StringComparison.OrdinalIgnoreCase))
            && Axes.Count >= 2
            && DataLength > 0;

    /// <summary>
    /// The first image axis (<c>NAXIS1</c>), or <c>0</c> when this HDU has no data array. How many
    /// values make up one row along that axis.
    /// </summary>
    public long Width => Axes.Count > 0 ? Axes[0] : 0;

    /// <summary>
    /// <c>NAXIS2</c>, or <c>0</c> when this HDU has fewer than two axes.
    /// </summary>
    public long Height => Axes.Count > 1 ? Axes[1] : 0;

    /// <summary>
    /// <c>NAXIS3</c> -- the number of 2-D planes a cube carries -- or <c>1</c> when there are
    /// at most two axes.
    /// </summary>
    public long PlaneCount
        => Axes.Count > 2 ? Axes[2] : 1;

    /// <summary>Bytes per data sample (|BITPIX| / 8).</summary>
    public int BytesPerSample => Math.Abs(BitPix) / 8;

    /// <summary>
    /// A short one-line description, e.g. <c>HDU0 PRIMARY BITPIX=16 [4144x2822] data=23388736B</c>.
    /// </summary>
    public override string ToString()
        => $"HDU{Index} {Xtension ?? "PRIMARY"} BITPIX={BitPix} [{string.Join('x', Axes)}] data={DataLength}B";
}
