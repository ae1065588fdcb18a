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

    // sRGB's white point and primaries, x 100000 as cHRM stores them; matched after rounding.
    private static readonly int[] SrgbChromaticities =
        [31270, 32900, 64000, 33000, 30000, 60000, 15000, 6000];
}
