using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SytaRio.Astro.Imaging;

/// <summary>
/// The sample-to-value mapping of a linear 16-bit TIFF: an offset and a scale.
/// </summary>
/// <remarks>
/// <c>value = (sample − Offset) × Scale</c>, rounded half away from zero and clamped to 0…65535.
/// </remarks>
public readonly record struct Tiff16Scale(double Offset, double Scale)
{
    /// <summary>The mapping that changes nothing. Also the fallback for unusable parameters.</summary>
    public static Tiff16Scale Identity { get; } = new(0, 1);

    /// <summary>
    /// This mapping with its Scale multiplied and its Offset divided by <paramref name="factor"/>.
    /// A factor that is not positive leaves it unchanged.
    /// </summary>
    public Tiff16Scale WithFactor(double factor) => factor > 0
        ? new(Offset / factor, Scale * factor)
        : this;

    /// <summary>The value <c>sample</c> maps to, before clamping and rounding.</summary>
    public double Map(double sample) => (sample - Offset) * Scale;

    /// <summary>Rounds a mapped value to the nearest integer in 0…65535, with NaN at the floor.</summary>
    public static ushort Round(double scaled)
    {
        // Every non-finite value, +∞ included, maps to 0, not to 65535.
        if (!double.IsFinite(scaled))
            return 0;

        // Half away from zero: 2.5 gives 3; values under 0.5 give 0, and from 65534.5 up give
        // 65535.
        return (ushort)Math.Clamp(Math.Round(scaled, MidpointRounding.AwayFromZero), 0, ushort.MaxValue);
    }

    /// <summary>
    /// Maps one working sample to a TIFF value. A non-finite sample has no value to carry, so it
    /// sits at the floor.
    /// </summary>
    public ushort Apply(float sample)
    {
        // For a finite sample this equals Round(Map(sample)); the float is widened to double
        // before the arithmetic.
        if (!float.IsFinite(sample))
            return 0;

        double scaled = (sample - Offset) * Scale;
        return (ushort)Math.Clamp(Math.Round(scaled, MidpointRounding.AwayFromZero), 0, ushort.MaxValue);
    }

    /// <summary>
    /// The inverse of <see cref="Map"/>: the sample a TIFF value stands for, exact up to rounding
    /// for values that were not clamped.
    /// </summary>
    public double Invert(ushort value) => value / Scale + Offset;

    /// <summary>The mapping that takes <c>[low, high]</c> to <c>[0, 65535]</c>; Identity for unusable bounds.</summary>
    public static Tiff16Scale ForRange(double low, double high)
    {
        // Identity has offset 0 and scale 1, so unusable bounds write each sample as its own
        // rounded value.
        if (!double.IsFinite(low) || !double.IsFinite(high) || high <= low)
            return Identity;

        // Low 100 and high 1100 give a scale of 65.535; sample 600 maps to 32767.5 and rounds to
        // 32768.
        return new(low, 65535d / (high - low));
    }
}

/// <summary>
/// An uncompressed 16-bit linear TIFF: little-endian, one image, 16 bits per sample. Gray for one
/// plane, or an interleaved RGB composite on request.
/// </summary>
/// <remarks>
/// The writer emits classic little-endian TIFF with the sample format tag, and records the
/// scaling in the image description.
/// </remarks>
public static class Tiff16Writer
{
    /// <summary>The tags this writer emits; the IFD is sorted by tag before it is written.</summary>
    const ushort TagImageWidth = 256;
    const ushort TagImageLength = 257;
    const ushort TagBitsPerSample = 258;
    const ushort TagCompression = 259;
    const ushort TagPhotometric = 262;
    const ushort TagImageDescription = 270;
    /// <summary>
    /// Declared out of numeric order (Software 305 before StripOffsets 273); the sort in Write
    /// restores the ascending order.
    /// </summary>
    const ushort TagSoftware = 305;
    const ushort TagStripOffsets = 273;
    const ushort TagSamplesPerPixel = 277;
    const ushort TagRowsPerStrip = 278;
    const ushort TagStripByteCounts = 279;
    const ushort TagPlanarConfiguration = 284;
    const ushort TagSampleFormat = 339;

    /// <summary>
    /// TIFF field type codes: ASCII 2, SHORT 3, LONG 4.
    /// </summary>
    const ushort TypeShort = 3;
    const ushort TypeLong = 4;
    const ushort TypeAscii = 2;

    /// <summary>Writes one plane as a grayscale TIFF, a row at a time and in order.</summary>
    public static void WriteGrayscale(
        Stream stream,
        FloatPlane plane,
        Tiff16Scale scale,
        string description = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(plane);

        // Grayscale takes the same path with no tilt, no gain, sky support everywhere and no
        // boost, so the plane is written by its scale alone.
        Write(stream,
            [plane],
            [scale],
            [PlaneTilt.None],
            RadialGain.None,
            SkySupport.Everywhere,
            ChromaBoost.None,
            description, ct);
    }

    /// <summary>
    /// Writes three linear planes as one interleaved RGB TIFF, <c>R0 G0 B0 R1 …</c> with the same
    /// scale for every channel.
    /// </summary>
    public static void WriteRgb(
        Stream stream,
        FloatPlane red,
        FloatPlane green,
        FloatPlane blue,
        Tiff16Scale scale,
        string description = null,
        CancellationToken ct = default)
    {
        WriteRgb(stream, red, green, blue, scale, scale, scale,
            PlaneTilt.None, PlaneTilt.None, PlaneTilt.None,
            RadialGain.None, SkySupport.Everywhere, ChromaBoost.None, description, ct);
    }

    /// <summary>
    /// Writes three linear planes as one interleaved RGB TIFF with a scale and a tilt per channel,
    /// a radial gain, a sky support that weights the tilts, and a chroma boost.
    /// </summary>
    public static void WriteRgb(
        Stream stream,
        FloatPlane red,
        FloatPlane green,
        FloatPlane blue,
        Tiff16Scale redScale,
        Tiff16Scale greenScale,
        Tiff16Scale blueScale,
        PlaneTilt redTilt = default,
        PlaneTilt greenTilt = default,
        PlaneTilt blueTilt = default,
        RadialGain gain = default,
        SkySupport support = null,
        ChromaBoost boost = default,
        string description = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(red);
        ArgumentNullException.ThrowIfNull(green);
        ArgumentNullException.ThrowIfNull(blue);

        // The writer walks every channel with the red plane's width and height, so a differently
        // sized channel would be read outside its bounds.
        if (green.Width != red.Width || green.Height != red.Height ||
            blue.Width != red.Width || blue.Height != red.Height)
        {
            throw new ArgumentException("The three channels must be the same size.", nameof(green));
        }

        Write(stream,
            [red, green, blue],
            [redScale, greenScale, blueScale],
            [redTilt, greenTilt, blueTilt],
            gain,
            support ?? SkySupport.Everywhere,
            boost,
            description, ct);
    }

    /// <summary>
    /// Writes <c>planes.Count</c> channels of 16-bit samples from their own scalings. One channel
    /// is grayscale; three is an interleaved RGB TIFF.
    /// </summary>
    static void Write(
        Stream stream,
        IReadOnlyList<FloatPlane> planes,
        IReadOnlyList<Tiff16Scale> scales,
        IReadOnlyList<PlaneTilt> tilts,
        RadialGain gain,
        SkySupport support,
        ChromaBoost boost,
        string description,
        CancellationToken ct)
    {
        // Only the first channel's scale goes into the description; the green and blue scales are
        // not recorded in the file.
        Tiff16Scale scale = scales[0];

        int width = planes[0].Width;
        int height = planes[0].Height;
        int channels = planes.Count;

        // Every tag the reader needs to decode the strip, plus the scaling the strip holds. The
        // description is a real TIFF field, not a sidecar, so a lost file does not take its
        // scaling with it.
        string text = string.Create(CultureInfo.InvariantCulture,
            $"SytaRio Astro. Linear 16-bit. sample = (value / {scale.Scale:R}) + {scale.Offset:R}");

        // Invariant culture and the round-trip R format write a '.' decimal point and enough
        // digits to parse back the same double, matching Invert.
        if (!string.IsNullOrWhiteSpace(description))
            text = $"{text}. {description}";

        // TIFF ASCII values end in NUL, and the count includes it; Encoding.ASCII turns any
        // non-ASCII character of the description into '?'.
        byte[] descriptionBytes = Encoding.ASCII.GetBytes(text + "\0");
        // Eleven bytes with the terminator, too long to pack inline, so it goes out of line with
        // one pad byte.
        byte[] software = Encoding.ASCII.GetBytes("SytaRio\0");

        // The per-channel tags, as multi-value SHORTs.
        var bitsPerSample = new ushort[channels];
        // For grayscale these become single SHORTs stored inline; for RGB three SHORTs take 6
        // bytes out of line.
        Array.Fill(bitsPerSample, (ushort)16);
        var sampleFormat = new ushort[channels];
        Array.Fill(sampleFormat, (ushort)1); // UnsignedInteger

        // Photometric 1 is BlackIsZero and 2 is RGB, compression 1 is none, planar configuration 1
        // is interleaved; RowsPerStrip equal to the height makes the whole image one strip.
        var entries = new List<Entry>
        {
            Entry.Long(TagImageWidth, (uint)width),
            Entry.Long(TagImageLength, (uint)height),
            Entry.Shorts(TagBitsPerSample, bitsPerSample),
            Entry.Short(TagCompression, 1),
            Entry.Short(TagPhotometric, (ushort)(channels == 1 ? 1 : 2)),
            Entry.Ascii(TagImageDescription, descriptionBytes),
            Entry.Long(TagStripOffsets, 0), // patched once every offset is known
            Entry.Short(TagSamplesPerPixel, (ushort)channels),
            Entry.Long(TagRowsPerStrip, (uint)height),
            Entry.Long(TagStripByteCounts, (uint)((long)width * height * channels * 2)),
            Entry.Short(TagPlanarConfiguration, 1),
            Entry.Ascii(TagSoftware, software),
            Entry.Shorts(TagSampleFormat, sampleFormat),
        };

        // TIFF requires IFD entries in ascending tag order; the out-of-line values are then laid
        // out in that same order.
        entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        // Header, the IFD, then its out-of-line values.
        int ifdSize = 2 + (entries.Count * 12) + 4;
        // Thirteen entries give an IFD of 2 + 13 × 12 + 4 = 162 bytes, so the first out-of-line
        // value starts at 170.
        int stripOffset = 8 + ifdSize;
        foreach (var entry in entries)
        {
            if (entry.Inline)
                continue;

            // This offset holds only because the write loop below visits entries in the same order
            // and pads the same way.
            entry.ValueOffset = (uint)stripOffset;
            stripOffset += entry.Payload.Length;
            if (stripOffset % 2 != 0)
                stripOffset++; // TIFF values begin on an even offset
        }

        // The pixel strip follows the last padded value, so its offset is even too.
        uint strip = (uint)stripOffset;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Tag == TagStripOffsets)
                entries[i] = Entry.Long(TagStripOffsets, strip);
        }

        // Header.
        var header = new byte[8];
        // 'II' marks little-endian, 42 is the TIFF magic number, and 8 is where the IFD starts,
        // right after this header.
        header[0] = (byte)'I';
        header[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 8);
        stream.Write(header);

        // IFD.
        var ifd = new byte[ifdSize];
        BinaryPrimitives.WriteUInt16LittleEndian(ifd, (ushort)entries.Count);
        for (int i = 0; i < entries.Count; i++)
            entries[i].WriteInto(ifd.AsSpan(2 + (i * 12)));
        // A next-IFD offset of 0 marks this as the only image.
        BinaryPrimitives.WriteUInt32LittleEndian(ifd.AsSpan(ifdSize - 4), 0);
        stream.Write(ifd);

        foreach (var entry in entries)
        {
            if (!entry.Inline)
            {
                stream.Write(entry.Payload);
                if (entry.Payload.Length % 2 != 0)
                    stream.WriteByte(0);
            }
        }

        // The samples land at the strip offset only because nothing else is written between the
        // last padded value and here.
        WriteSamples(stream, planes, scales, tilts, gain, support, boost, ct);
    }

    /// <summary>Maps and rounds every interleaved group and writes the result little-endian, one row at a time.</summary>
    static void WriteSamples(
        Stream stream,
        IReadOnlyList<FloatPlane> planes,
        IReadOnlyList<Tiff16Scale> scales,
        IReadOnlyList<PlaneTilt> tilts,
        RadialGain gain,
        SkySupport support,
        ChromaBoost boost,
        CancellationToken ct)
    {
        int width = planes[0].Width;
        int channels = planes.Count;

        // One row buffer of width × channels × 2 bytes is reused for every row; 1000 RGB pixels
        // take 6000 bytes.
        var row = new byte[width * channels * 2];
        var mapped = new double[channels];

        // The chroma boost needs three colour channels and works on the mapped values.
        bool boosted = boost.Measured && channels >= 3;

        for (int y = 0; y < planes[0].Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            int o = 0;

            for (int x = 0; x < width; x++)
            {
                // The tilt model is fitted in the plane's own units, so it comes off before the
                // scaling.
                double support0 = support.At(x, y);
                // Sky support is evaluated once per pixel and shared by all channels; the gain
                // scales the sample before the channel's tilt is subtracted.
                for (int c = 0; c < channels; c++)
                {
                    double level = planes[c][x, y] * gain.At(x, y) - tilts[c].At(x, y) * support0;
                    // A non-finite level stays NaN, skips the boost and is written as 0.
                    mapped[c] = double.IsFinite(level)
                        ? scales[c].Map(level)
                        : double.NaN;
                }

                // A pixel with any non-finite channel skips the boost, so its finite channels keep
                // their unboosted values.
                if (boosted && double.IsFinite(mapped[0]) && double.IsFinite(mapped[1]) && double.IsFinite(mapped[2]))
                    boost.Apply(ref mapped[0], ref mapped[1], ref mapped[2]);

                for (int c = 0; c < channels; c++)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(o), Tiff16Scale.Round(mapped[c]));
                    o += 2;
                }
            }

            // Rows go out top to bottom as one strip, matching RowsPerStrip = height.
            stream.Write(row);
        }
    }

    /// <summary>One IFD entry.</summary>
    sealed class Entry
    {
        public ushort Tag { get; private init; }
        public ushort Type { get; private init; }
        public uint Count { get; private init; }
        public uint ValueOffset { get; set; }
        public byte[] Payload { get; private init; }

        /// <summary>
        /// An entry without a payload keeps its whole value in the 4-byte offset field.
        /// </summary>
        public bool Inline => Payload == null;

        /// <summary>
        /// Written as a little-endian 32-bit field, the value lands in the first two bytes, where
        /// TIFF reads an inline SHORT.
        /// </summary>
        public static Entry Short(ushort tag, ushort value) => new()
        {
            Tag = tag,
            Type = TypeShort,
            Count = 1,
            ValueOffset = value
        };

        public static Entry Long(ushort tag, uint value) => new()
        {
            Tag = tag,
            Type = TypeLong,
            Count = 1,
            ValueOffset = value
        };

        /// <summary>One or two SHORTs fit inline; more values go out of line.</summary>
        public static Entry Shorts(ushort tag, ushort[] values)
        {
            if (values.Length == 1)
                return Short(tag, values[0]);

            // The first value sits in the low half, which little-endian writes first.
            if (values.Length == 2)
                return new Entry { Tag = tag, Type = TypeShort, Count = 2, ValueOffset = values[0] | ((uint)values[1] << 16) };

            var payload = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(i * 2), values[i]);

            return new Entry { Tag = tag, Type = TypeShort, Count = (uint)values.Length, Payload = payload };
        }

        /// <summary>An ASCII value of four bytes or fewer (with terminator) packs into the offset field.</summary>
        public static Entry Ascii(ushort tag, byte[] value)
        {
            // Two characters plus NUL is 3 bytes and packs inline; "SytaRio" plus NUL is 11 and
            // goes out of line.
            if (value.Length <= 4)
            {
                uint packed = 0;
                for (int i = 0; i < value.Length; i++)
                    packed |= (uint)value[i] << (8 * i);

                return new Entry { Tag = tag, Type = TypeAscii, Count = (uint)value.Length, ValueOffset = packed };
            }

            return new Entry { Tag = tag, Type = TypeAscii, Count = (uint)value.Length, Payload = value };
        }

        public void WriteInto(Span<byte> destination)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination, Tag);
            BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], Type);
            BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], Count);
            BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], ValueOffset);
        }
    }
}
