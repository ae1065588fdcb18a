using System.Buffers.Binary;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>Moves a TIFF value from one file's byte order to another's without looking into it.</summary>
/// <remarks>
/// <para>Each element of a 2-, 4- or 8-byte type is reversed whole. RATIONALs
/// are two LONGs, so each half is reversed on its own. Every other type counts
/// as single bytes: nothing is ordered inside an element of one byte, and the
/// value is returned as it is.</para>
/// <para>The one exception is ExifIFD's UserComment. Its <c>UNICODE\0</c> form
/// holds UTF-16 characters that follow the file's byte order, although the tag
/// itself is typed as single bytes - see <see cref="ConvertTagAware"/>.</para>
/// </remarks>
public static class TiffValueConverter
{
    /// <summary>The tag whose UNICODE forms follow the byte order of the file.</summary>
    public const ushort UserComment = 37510;

    /// <summary>
    /// The value re-read under the other byte order.
    /// The same array when the two orders are the same or the elements are single bytes; otherwise a new one.
    /// </summary>
    public static byte[] Convert(TiffDataType type, byte[] raw,
        TiffByteOrder from, TiffByteOrder to)
    {
        // The same array comes back, not a copy, so a caller that edits the result edits the input
        // too.
        if (from == to)
            return raw;
        // The bytes of one element, each reversed as a unit. RATIONAL and SRATIONAL take 4, so
        // numerator and denominator are each reversed in place and never trade places.
        int step = type switch
        {
            TiffDataType.Short or TiffDataType.SShort => 2,
            TiffDataType.Long or TiffDataType.Rational or TiffDataType.SLong
                or TiffDataType.SRational or TiffDataType.Float or TiffDataType.Ifd => 4,
            TiffDataType.Double or TiffDataType.Long8 or TiffDataType.SLong8
                or TiffDataType.Ifd8 => 8,
            _ => 1,
        };
        // Single-byte and unknown types come back as the same array, so ASCII, BYTE and UNDEFINED
        // values pass through untouched.
        if (step == 1)
            return raw;
        var swapped = new byte[raw.Length];
        for (int i = 0; i + step <= raw.Length; i += step)
            for (int b = 0; b < step; b++)
                swapped[i + b] = raw[i + step - 1 - b];
        return swapped;
    }

    /// <summary>The eight bytes a UserComment's UNICODE form opens with, 00 included.</summary>
    private static ReadOnlySpan<byte> UnicodePrefix => "UNICODE\0"u8;

    /// <summary>Whether <paramref name="tag"/> is one whose value's byte order follows the file rather than its type.</summary>
    public static bool IsTagAware(ushort tag) => tag == UserComment;

    /// <summary>
    /// Like <see cref="Convert(TiffDataType, byte[], TiffByteOrder, TiffByteOrder)"/>,
    /// but knows which bytes inside the value follow the file's byte order
    /// rather than its type: a UserComment's UNICODE form, whose characters
    /// after the prefix are swapped in pairs.
    /// </summary>
    public static byte[] ConvertTagAware(ushort tag, TiffDataType type, byte[] raw,
        TiffByteOrder from, TiffByteOrder to)
    {
        if (from == to)
            return raw;
        // Anything that is not a UserComment opening with the 8-byte prefix goes by its type.
        // UserComment is single bytes, so its other forms come back unchanged.
        if (tag != UserComment || raw.Length < 8 || !raw.AsSpan(0, 8).SequenceEqual(UnicodePrefix))
            return Convert(type, raw, from, to);
        // A clone, so the ASCII prefix in bytes 0-7 keeps its order and the input stays untouched.
        var swapped = (byte[])raw.Clone();
        // Swaps each UTF-16 unit after the prefix, so "A" as 41 00 becomes 00 41. With an odd
        // length, the last lone byte is copied as it was.
        for (int i = 8; i + 1 < swapped.Length; i += 2)
            (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
        return swapped;
    }

    /// <summary>
    /// The same count of LONG8s rewritten as LONGs (SLONG8s as SLONGs), each
    /// read and written by <paramref name="order"/>.
    /// <c>null</c> when one does not fit.
    /// Bytes past the last whole eight are dropped.
    /// </summary>
    public static byte[]? NarrowToClassic(TiffDataType type, byte[] raw,
        TiffByteOrder order, out TiffDataType narrowedType)
    {
        // Every type but SLONG8 is narrowed to LONG.
        narrowedType = type == TiffDataType.SLong8 ? TiffDataType.SLong : TiffDataType.Long;
        // Integer division: 20 bytes give 2 entries, and the last 4 bytes are dropped.
        int count = raw.Length / 8;
        var narrowed = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            ulong entry = TiffStructure.ReadUInt64(raw.AsSpan(i * 8, 8), order);
            // A LONG only carries an unsigned 32, a SLONG a signed 32. A value
            // that does not fit is refused, never quietly wrapped.
            bool fits = type == TiffDataType.SLong8
                ? unchecked((long)entry) is <= int.MaxValue and >= int.MinValue
                : entry <= uint.MaxValue;
            if (!fits)
                return null;
            // The cast keeps the low 32 bits. For a SLONG of -1 these are FFFFFFFF, the same bits
            // an int -1 has.
            if (order == TiffByteOrder.LittleEndian)
                BinaryPrimitives.WriteUInt32LittleEndian(narrowed.AsSpan(i * 4, 4), (uint)entry);
            else
                BinaryPrimitives.WriteUInt32BigEndian(narrowed.AsSpan(i * 4, 4), (uint)entry);
        }
        return narrowed;
    }
}
