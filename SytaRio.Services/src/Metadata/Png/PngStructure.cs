namespace SytaRio.Services.Metadata.Png;

/// <summary>
/// One chunk of a PNG.
/// </summary>
/// <param name="Type">The four-character type code.</param>
/// <param name="Offset">The offset of the chunk's length field.</param>
/// <param name="Length">The length of the data.</param>
/// <param name="Keyword">The keyword of a text chunk, when it has one.</param>
public readonly record struct PngChunk(string Type, long Offset, uint Length, string? Keyword)
{
    /// <summary>The offset of the data.</summary>
    public long DataOffset => Offset + 8;

    /// <summary>The end of the chunk, past the CRC.</summary>
    public long End => DataOffset + Length + 4;

    /// <summary>A critical chunk — one a reader must understand.</summary>
    public bool IsCritical => char.IsAsciiLetterUpper(Type[0]);
}

/// <summary>
/// The image header, as much of it as this class reads.
/// </summary>
public readonly record struct PngHeader(int Width, int Height, byte BitDepth, byte ColorType, int BitsPerPixel);
