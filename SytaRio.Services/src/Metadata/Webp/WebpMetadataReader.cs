using SytaRio.Services.Metadata.Tiff;

namespace SytaRio.Services.Metadata.Webp;

/// <summary>The EXIF and XMP a WebP keeps, with its canvas.</summary>
/// <param name="ExifBlock">The EXIF chunk's TIFF, with any "Exif\0\0" header in front of it removed.</param>
/// <param name="Xmp">The XMP packet, normalized.</param>
public sealed record WebpEmbeddedMetadata(byte[]? ExifBlock, byte[]? Xmp)
{
    /// <summary>Whether the EXIF chunk began with the Exif\0\0 a JPEG's APP1 carries.</summary>
    public bool ExifHadApp1Header { get; init; }

    /// <summary>What <see cref="ExifBlock"/> reads as; <c>null</c> without a block, or when a lenient read could not follow it.</summary>
    public TiffEmbeddedMetadata? ExifTiff { get; init; }

    /// <summary>The canvas the file declares.</summary>
    public WebpCanvas Canvas { get; init; }
}

/// <summary>
/// Reads the metadata chunks of a WebP: <c>EXIF</c> (a TIFF) and <c>XMP </c> (a packet).
/// </summary>
public static class WebpMetadataReader
{
    /// <summary>The most bytes one metadata chunk may hold.</summary>
    public const int MaxBlockBytes = 32 * 1024 * 1024;

    private static ReadOnlySpan<byte> ExifApp1Header => "Exif\0\0"u8;

    /// <summary>
    /// Reads the container and its metadata. Under <paramref name="strict"/> the container is
    /// validated first and an EXIF that cannot be followed is refused; a lenient read keeps the
    /// EXIF bytes with nothing decoded from them.
    /// </summary>
    public static WebpEmbeddedMetadata Read(Stream stream, bool strict, out WebpStructure structure)
    {
        ArgumentNullException.ThrowIfNull(stream);
        structure = WebpStructure.Read(stream, tolerateTrailingBytes: !strict);
        if (strict)
            structure.ValidateStrictly(stream);
        var canvas = structure.ReadCanvas(stream);

        byte[]? exif = structure.Find(WebpStructure.Exif) is { } exifChunk ? ReadPayload(stream, exifChunk) : null;
        bool app1Header = exif is not null && exif.AsSpan().StartsWith(ExifApp1Header);
        if (app1Header)
            exif = exif![ExifApp1Header.Length..];

        TiffEmbeddedMetadata? exifTiff = null;
        if (exif is not null)
        {
            if (strict)
            {
                exifTiff = RequireFollowableTiff(exif);
            }
            else
            {
                try
                {
                    exifTiff = RequireFollowableTiff(exif);
                }
                catch (InvalidDataException)
                {
                    // A lenient read keeps the bytes and nothing decoded from them.
                }
            }
        }

        byte[]? xmp = structure.Find(WebpStructure.Xmp) is { } xmpChunk ? ReadPayload(stream, xmpChunk) : null;
        if (xmp is { Length: > 0 })
            xmp = Xmp.XmpPacketNormalizer.Normalize(xmp);

        return new WebpEmbeddedMetadata(exif, xmp is { Length: > 0 } ? xmp : null)
        {
            ExifHadApp1Header = app1Header,
            ExifTiff = exifTiff,
            Canvas = canvas,
        };
    }

    /// <summary>Reads the EXIF block as TIFF; every failure to follow it is an <see cref="InvalidDataException"/>.</summary>
    public static TiffEmbeddedMetadata RequireFollowableTiff(byte[] block)
    {
        try
        {
            return TiffMetadataReader.Read(new MemoryStream(block, writable: false));
        }
        catch (Exception error) when (error
            is InvalidDataException or EndOfStreamException or OverflowException or ArgumentException)
        {
            throw new InvalidDataException("WebP: the EXIF's TIFF structure cannot be followed.", error);
        }
    }

    /// <summary>
    /// The name of the ICC profile the <c>ICCP</c> chunk holds, or <c>null</c> when there is none
    /// or it cannot be read. The stream position is restored.
    /// </summary>
    internal static string? ReadColorProfile(Stream stream, WebpStructure structure)
    {
        long position = stream.Position;
        try
        {
            if (structure.Find(WebpStructure.Iccp) is not { } icc || icc.PayloadSize > EmbeddedColorProfile.MaxProfileBytes)
                return null;
            stream.Position = icc.PayloadOffset;
            return EmbeddedColorProfile.ReadName(stream, icc.PayloadSize);
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            return null;
        }
        finally
        {
            stream.Position = position;
        }
    }

    private static byte[] ReadPayload(Stream stream, WebpChunk chunk)
    {
        if (chunk.PayloadSize > MaxBlockBytes)
            throw new InvalidDataException($"WebP: the {chunk.FourCC.TrimEnd()} chunk is larger than a metadata chunk may be.");
        var data = new byte[(int)chunk.PayloadSize];
        stream.Position = chunk.PayloadOffset;
        stream.ReadExactly(data);
        return data;
    }
}
