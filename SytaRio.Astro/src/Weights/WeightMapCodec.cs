using System.Buffers.Binary;

namespace SytaRio.Astro.Weights;

/// <summary>
///     The weight map record, <b>uncompressed</b>.
///     <para>
///         No count and no CRC: the reader derives the cell count from the dimensions and
///         reads exactly that many cell bytes.
///     </para>
///     <para>Layout (all integers little-endian): magic, version, reserved, source
///         width/height (Int32), cells-X/Y (Int32), then raw cell bytes (1/255 steps;
///         non-finite cells write 255).</para>
/// </summary>
public static class WeightMapCodec
{
    /// <summary>
    ///     Weight-map record identity.
    ///     "ICWM" = 49 43 57 4D, read little-endian.
    /// </summary>
    public const uint Magic = 0x4D574349;

    /// <summary>
    /// Read rejects any other version, so a layout change needs a new number.
    /// </summary>
    public const ushort CurrentVersion = 1;

    /// <summary>
    /// Four bytes of magic, two of version and two reserved, then four Int32 fields: 4 + 2 + 2 + 16
    /// = 24.
    /// </summary>
    private const int HeaderBytes = 24;

    // Cap the decoded grid: a corrupt header must not trigger a huge allocation.
    private const long MaxCells = 64 * 1024 * 1024;

    public static void Write(Stream stream, WeightMap map)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(map);

        var header = new byte[HeaderBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), CurrentVersion);
        // The reserved field is written as 0 and never checked on read.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 0);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), map.SourceWidth);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), map.SourceHeight);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), map.CellsX);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), map.CellsY);
        // The header must precede the cells, and exactly CellsX · CellsY cell bytes must follow
        // it, because Read takes the count from the header.
        stream.Write(header);

        // A record is 24 bytes plus one per cell, so a 64 × 48 grid takes 3096 bytes.
        var bytes = new byte[map.Cells.Count];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Quantize(map.Cells[i]);
        stream.Write(bytes);
    }

    /// <summary>Null when the bytes are not a well-formed map record.</summary>
    public static WeightMap? Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        try
        {
            var header = new byte[HeaderBytes];
            // On a short stream ReadExactly throws EndOfStreamException, and the catch turns that
            // into null.
            stream.ReadExactly(header);
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
                return null;
            if (BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != CurrentVersion)
                return null;

            var sourceWidth = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
            var sourceHeight = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
            var cellsX = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(16));
            var cellsY = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(20));
            // Non-positive sizes fail here, before any allocation is sized by them.
            if (sourceWidth < 1 || sourceHeight < 1 || cellsX < 1 || cellsY < 1)
                return null;

            // Multiplying as long keeps two large Int32 counts from overflowing before the cap
            // check.
            var count = (long)cellsX * cellsY;
            if (count > MaxCells)
                return null;

            // count is at most MaxCells here, so the array length fits an int.
            var raw = new byte[count];
            stream.ReadExactly(raw);
            var cells = new float[count];
            // Byte steps of 1/255 keep every decoded weight within [0,1].
            for (var i = 0; i < cells.Length; i++)
                cells[i] = raw[i] / 255f;

            return new WeightMap(sourceWidth, sourceHeight, cells, cellsX, cellsY);
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        {
            return null;
        }
    }

    public static void WriteFile(string path, WeightMap map)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // FileMode.Create truncates an existing file, and FileShare.None keeps readers out while
        // the record is written.
        using var stream = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan);
        Write(stream, map);
    }

    /// <summary>
    ///     A read failure (locked, share-denied, vanished) is "map absent".
    ///     A torn file fails validation inside <see cref="Read(Stream)"/> and is likewise
    ///     absent.
    /// </summary>
    public static WeightMap? ReadFile(string path)
    {
        // A missing file means the map is absent, not an error. A file that vanishes after this
        // check lands in the catch as an IOException.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            return Read(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Round-trip error is at most half a step: 0.5 writes 128 and reads back as about 0.502.
    /// </summary>
    private static byte Quantize(float value)
    {
        if (!float.IsFinite(value))
            return 255;
        // Halves round away from zero.
        return (byte)Math.Clamp(Math.Round(value * 255f, MidpointRounding.AwayFromZero), 0, 255);
    }
}
