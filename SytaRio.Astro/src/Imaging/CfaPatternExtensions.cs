namespace SytaRio.Astro.Imaging;

/// <summary>Reading, naming and placing a <see cref="CfaPattern"/>.</summary>
public static class CfaPatternExtensions
{
    /// <summary>
    /// The colour of the photosite at column <paramref name="x"/>, row <paramref name="y"/>.
    /// Only the parity counts, so a mirrored neighbour at -1 reads as an odd site.
    /// </summary>
    public static CfaColor ColorAt(this CfaPattern pattern, int x, int y)
    {
        var name = ToPatternName(pattern);
        return name[((y & 1) * 2) + (x & 1)] switch
        {
            'R' => CfaColor.Red,
            'B' => CfaColor.Blue,
            _ => CfaColor.Green,
        };
    }

    /// <summary>
    /// The pattern a header names (RGGB, BGGR, GRBG or GBRG, any case, quotes allowed), or
    /// <see langword="null"/> when it names none.
    /// </summary>
    public static CfaPattern? TryParse(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return name.Trim().Trim('\'').Trim().ToUpperInvariant() switch
        {
            "RGGB" => CfaPattern.Rggb,
            "BGGR" => CfaPattern.Bggr,
            "GRBG" => CfaPattern.Grbg,
            "GBRG" => CfaPattern.Gbrg,
            _ => null,
        };
    }

    /// <summary>The header spelling of a pattern, e.g. <c>RGGB</c>.</summary>
    public static string ToPatternName(CfaPattern pattern) => pattern switch
    {
        CfaPattern.Rggb => "RGGB",
        CfaPattern.Bggr => "BGGR",
        CfaPattern.Grbg => "GRBG",
        CfaPattern.Gbrg => "GBRG",
        _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null),
    };

    /// <summary>
    /// The pattern at row 0 once a mosaic of <paramref name="height"/> rows is flipped upside
    /// down: with an even height the two pattern rows swap; with an odd one they stay.
    /// </summary>
    public static CfaPattern FlipVertical(this CfaPattern pattern, int height)
    {
        if ((height & 1) == 1)
        {
            return pattern;
        }

        return pattern switch
        {
            CfaPattern.Rggb => CfaPattern.Gbrg,
            CfaPattern.Gbrg => CfaPattern.Rggb,
            CfaPattern.Bggr => CfaPattern.Grbg,
            CfaPattern.Grbg => CfaPattern.Bggr,
            _ => pattern,
        };
    }
}
