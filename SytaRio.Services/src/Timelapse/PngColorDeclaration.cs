namespace SytaRio.Services.Timelapse;

// The colour a PNG's iCCP/sRGB/gAMA/cHRM chunks declare.
//
//   - HasIccProfile: an iCCP chunk is present.
//   - HasSrgbChunk:  an sRGB chunk declares the space - the file says sRGB.
//   - Gamma:         the gAMA chunk's value. EffectiveGamma is that value when neither iCCP
//     nor sRGB is present and it is not zero or negative.
//   - Chromaticities: cHRM's white point and primaries, as fractions (the chunk stores them
//     x 100000).
//   - Complete: false when the walk stopped at its limits before the image data, so a late
//     chunk the walk never reached is declined rather than treated as absent.
public sealed record PngColorDeclaration(
    bool HasIccProfile,
    bool HasSrgbChunk,
    double? Gamma,
    double[]? Chromaticities,
    bool Complete = true)
{
    private const int MaxChunks = 1024;

    /// <summary>
    /// A gAMA value is used only when neither iCCP nor sRGB outranks it.
    /// </summary>
    public double? EffectiveGamma =>
        !HasIccProfile && !HasSrgbChunk && Gamma is { } gamma && !(gamma <= 0) ? gamma : null;

    // Null when there are no chromaticities to judge or they are sRGB's.
    public string? Problem
    {
        get
        {
            if (HasIccProfile || HasSrgbChunk || Chromaticities is null) return null;
            // Chromaticities are read as eight values: white x,y then red, green and blue x,y.
            for (var i = 0; i < 8; i++)
                if ((int)Math.Round(Chromaticities[i] * 100000) != SrgbChromaticities[i])
                    return "the PNG declares chromaticities other than sRGB's";
            return null;
        }
    }

    /// <summary>
    /// Walks the PNG's chunks up to the first IDAT and reports what its colour chunks declare;
    /// null when the file is not a PNG or cannot be read.
    /// </summary>
    public static PngColorDeclaration? TryRead(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            Span<byte> signature = stackalloc byte[8];
            if (stream.ReadAtLeast(signature, 8, throwOnEndOfStream: false) < 8
                || !signature.SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
                return null;

            bool icc = false, srgb = false;
            double? gamma = null;
            double[]? chromaticities = null;
            Span<byte> header = stackalloc byte[8];
            for (var count = 0; count < MaxChunks; count++)
            {
                if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
                    return new PngColorDeclaration(icc, srgb, gamma, chromaticities, Complete: false);
                var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header);
                var type = System.Text.Encoding.ASCII.GetString(header[4..]);
                if (type is "IDAT" or "IEND")
                    return new PngColorDeclaration(icc, srgb, gamma, chromaticities);
                if (length > int.MaxValue || stream.Position + length + 4 > stream.Length)
                    return new PngColorDeclaration(icc, srgb, gamma, chromaticities, Complete: false);
                switch (type)
                {
                    case "iCCP":
                        icc = true;
                        break;
                    case "sRGB":
                        srgb = true;
                        break;
                    case "gAMA" when length == 4:
                        gamma = ReadUInt32(stream) / 100000.0;
                        length = 0;
                        break;
                    case "cHRM" when length == 32:
                        chromaticities = new double[8];
                        for (var i = 0; i < 8; i++)
                            chromaticities[i] = ReadUInt32(stream) / 100000.0;
                        length = 0;
                        break;
                }

                // Skips what was not read of the data, then the CRC.
                stream.Seek(length + 4, SeekOrigin.Current);
            }

            return new PngColorDeclaration(icc, srgb, gamma, chromaticities, Complete: false);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static uint ReadUInt32(Stream stream)
    {
        Span<byte> value = stackalloc byte[4];
        stream.ReadExactly(value);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(value);
    }

    // sRGB's white point and primaries, x 100000 as cHRM stores them; matched after rounding.
    private static readonly int[] SrgbChromaticities =
        [31270, 32900, 64000, 33000, 30000, 60000, 15000, 6000];
}
