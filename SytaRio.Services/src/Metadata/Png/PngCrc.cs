namespace SytaRio.Services.Metadata.Png;

/// <summary>
/// CRC-32 as PNG chunks carry it: reflected polynomial 0xEDB88320, initial
/// value ~0, final value inverted.
/// </summary>
public static class PngCrc
{
    /// <summary>The checksum stored after a PNG chunk's data over its type and data.</summary>
    public static uint Compute(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
        => ~Update(Update(uint.MaxValue, type), data);

    /// <summary>Continues a CRC-32 over more bytes, without the final inversion.</summary>
    private static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
            crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static readonly uint[] Table = BuildTable();
}
