using System.Buffers.Binary;
using System.Numerics;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.VisualIntelligence;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Matrix + tone-curve transform from a display-referred RGB working space to sRGB, built from an
/// ICC profile's primaries and tone curves. Pixel bytes are three-channel RGB with one byte per
/// channel; the transform decodes, applies a 3×3 matrix in linear light and re-encodes. Both
/// matrices are stated against the same connection-space white, so chromatic adaptation cancels
/// out of the product.
/// </summary>
public sealed class RgbToSrgbConverter
{
    /// <summary>
    /// One table per channel: eight-bit code to linear light, clamped to 0..1, built once in the
    /// constructor.
    /// </summary>
    private readonly float[][] _decode;
    private readonly System.Func<double, double>[] _curves;

    private const int LinearSteps = 1 << 16;
    /// <summary>
    /// Null until ConvertFrom16 first needs it; three 65536-entry float tables are only worth
    /// building for sixteen-bit input.
    /// </summary>
    private float[][]? _decode16;
    private readonly float[] _matrix;
    private readonly byte[] _encode;

    /// <summary>
    /// The curves map encoded 0..1 to linear light per channel; toXyz holds each colourant as a
    /// column, so toXyz times linear RGB gives connection-space XYZ.
    /// </summary>
    private RgbToSrgbConverter(System.Func<double, double>[] curves, double[,] toXyz)
    {
        _curves = curves;
        _decode = new float[3][];
        for (var channel = 0; channel < 3; channel++)
        {
            _decode[channel] = new float[256];
            for (var code = 0; code < 256; code++)
            {
                _decode[channel][code] = (float)System.Math.Clamp(curves[channel](code / 255.0), 0.0, 1.0);
            }
        }

        // Source space → XYZ → sRGB.
        double[,] combined = Multiply(Invert(SrgbToXyz), toXyz);
        // Flattened row-major so the per-pixel loops index a single array: output channel k uses
        // entries 3k, 3k+1 and 3k+2.
        _matrix = new float[9];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                _matrix[row * 3 + column] = (float)combined[row, column];
            }
        }

        // sRGB encoding is coarser than the decode in the dark and fine in the highlights, so the
        // table cannot be indexed by the decoded value's top bits – that re-encodes a neutral grey
        // axis as small colour differences.
        _encode = new byte[LinearSteps + 1];
        for (var step = 0; step <= LinearSteps; step++)
        {
            // 65537 entries cover 0..1 inclusive, so a linear 1.0 has its own slot at LinearSteps
            // rather than overflowing.
            _encode[step] = (byte)System.Math.Round(System.Math.Clamp(SrgbEncode(step / (double)LinearSteps), 0.0, 1.0) * 255.0);
        }

        // A source counts as sRGB only when the conversion leaves every probed pixel unchanged.
        IsIdentity = ConvertsToItself();
    }

    /// <summary>A probe of the implementation with the edge values every conversion depends on.</summary>
    private bool ConvertsToItself()
    {
        // A sampled RGB grid – single channels, neutral steps and channel pairs at every level.
        var probes = new byte[256 * 7 * 3];
        for (var step = 0; step < 256; step++)
        {
            var offset = step * 7 * 3;
            byte v = (byte)step;
            // Seven probes per level (red, green, blue, grey, and the three pairs), three bytes
            // each, which is why the buffer is 256 * 7 * 3.
            foreach (var pixel in new[] { new[] { v, (byte)0, (byte)0 }, new[] { (byte)0, v, (byte)0 }, new[] { (byte)0, (byte)0, v }, new[] { v, v, v }, new[] { v, v, (byte)0 }, new[] { (byte)0, v, v }, new[] { v, (byte)0, v } })
            {
                pixel.CopyTo(probes, offset);
                offset += 3;
            }
        }

        // Copied before converting because Convert overwrites the probe buffer in place.
        var expected = probes.ToArray();
        // Must call Convert directly: ConvertInPlace would consult IsIdentity, which is still
        // being computed here.
        Convert(probes);
        return probes.AsSpan().SequenceEqual(expected);
    }

    /// <summary>True when pixels can be left untouched – the profile is, or is interchangeable with, sRGB.</summary>
    public bool IsIdentity { get; }

    /// <summary>
    /// The argument is the encoding exponent, so decoding raises to its reciprocal; for example
    /// 1/2.2 decodes with a power of 2.2. The primaries are sRGB's, so only the tone curve differs.
    /// </summary>
    public static RgbToSrgbConverter FromGamma(double encodingGamma) =>
        new([Gamma(1.0 / encodingGamma), Gamma(1.0 / encodingGamma), Gamma(1.0 / encodingGamma)], SrgbToXyz);

    /// <summary>The broadcast transfer characteristic of ITU-R BT.709 (linear segment below 0.081).</summary>
    internal static double Bt709Decode(double value) =>
        value < 0.081 ? value / 4.5 : System.Math.Pow((value + 0.099) / 1.099, 1.0 / 0.45);

    /// <summary>
    /// Builds a converter from an ICC profile, or states why none was possible. The parser reads only
    /// what this conversion uses: three matrix-shaper primaries and their tone curves.
    /// </summary>
    public static RgbToSrgbConverter? TryCreate(System.ReadOnlySpan<byte> profile, out string? reason)
    {
        reason = null;
        // 128 header bytes plus the four-byte tag count must be present before anything else is
        // read.
        if (profile.Length < 132)
        {
            reason = "the ICC profile is truncated";
            return null;
        }

        // The data colour space signature must be RGB ('RGB ').
        if (!profile.Slice(16, 4).SequenceEqual("RGB "u8))
        {
            reason = "the ICC profile is not an RGB profile";
            return null;
        }

        var tags = ReadTagTable(profile);
        if (tags is null)
        {
            reason = "the ICC profile's tag table cannot be read";
            return null;
        }

        // Look-up-table shapers cannot be evaluated by a matrix and are not worth approximating.
        if (tags.ContainsKey("A2B0") || tags.ContainsKey("A2B1") || tags.ContainsKey("A2B2") ||
            tags.ContainsKey("D2B0") || tags.ContainsKey("D2B1") || tags.ContainsKey("D2B2"))
        {
            reason = "the ICC profile describes its colours with lookup tables, which are not supported";
            return null;
        }

        var toXyz = new double[3, 3];
        var colourants = new[] { "rXYZ", "gXYZ", "bXYZ" };
        for (var channel = 0; channel < 3; channel++)
        {
            // A colourant tag needs a type signature, four reserved bytes and three s15Fixed16
            // values: 4 + 4 + 12 = 20 bytes.
            if (!tags.TryGetValue(colourants[channel], out var tag) || tag.Length < 20 || !tag.AsSpan(0, 4).SequenceEqual("XYZ "u8))
            {
                reason = "the ICC profile describes its colours with lookup tables, which are not supported";
                return null;
            }

            for (var row = 0; row < 3; row++)
            {
                // X, Y and Z become rows of that colourant's column.
                toXyz[row, channel] = S15Fixed16(tag.AsSpan(8 + row * 4, 4));
            }
        }

        var curves = new System.Func<double, double>[3];
        var toneTags = new[] { "rTRC", "gTRC", "bTRC" };
        for (var channel = 0; channel < 3; channel++)
        {
            if (!tags.TryGetValue(toneTags[channel], out var tag) || ParseCurve(tag) is not { } curve)
            {
                reason = "the ICC profile has a tone curve this cannot read";
                return null;
            }

            curves[channel] = curve;
        }

        // A set of colourants must describe a primaries mapping; a degenerate set re-encodes
        // everything to one tone.
        if (System.Math.Abs(Determinant(toXyz)) < 1e-6)
        {
            reason = "the ICC profile's colourants do not span a colour space";
            return null;
        }

        return new RgbToSrgbConverter(curves, toXyz);
    }

    /// <summary>
    /// Converts sixteen-bit RGB pixels into eight-bit sRGB bytes (three per pixel). Identity only
    /// rescales each channel to eight bits.
    /// </summary>
    public void ConvertFrom16(System.ReadOnlySpan<Rgb48> source, System.Span<byte> rgb)
    {
        if (IsIdentity)
        {
            for (var i = 0; i < source.Length; i++)
            {
                // Rounded rescale from 0..65535 to 0..255: adding 32767 before the division rounds
                // to nearest, so 65535 maps to 255 and 128 maps to 0.
                rgb[i * 3 + 0] = (byte)((source[i].R * 255 + 32767) / 65535);
                rgb[i * 3 + 1] = (byte)((source[i].G * 255 + 32767) / 65535);
                rgb[i * 3 + 2] = (byte)((source[i].B * 255 + 32767) / 65535);
            }

            return;
        }

        // The sixteen-bit decode tables are built on first use.
        var decode = _decode16 ??= BuildDecode16();
        var red = decode[0];
        var green = decode[1];
        var blue = decode[2];
        var m = _matrix;
        for (var i = 0; i < source.Length; i++)
        {
            var r = red[source[i].R];
            var g = green[source[i].G];
            var b = blue[source[i].B];
            rgb[i * 3 + 0] = Encode(m[0] * r + m[1] * g + m[2] * b);
            rgb[i * 3 + 1] = Encode(m[3] * r + m[4] * g + m[5] * b);
            rgb[i * 3 + 2] = Encode(m[6] * r + m[7] * g + m[8] * b);
        }
    }

    private float[][] BuildDecode16()
    {
        var table = new float[3][];
        for (var channel = 0; channel < 3; channel++)
        {
            table[channel] = new float[LinearSteps];
            for (var code = 0; code < LinearSteps; code++)
            {
                // Sixteen-bit codes are normalised by 65535 so code 65535 evaluates the curve at
                // exactly 1.0.
                table[channel][code] = (float)System.Math.Clamp(_curves[channel](code / (double)(LinearSteps - 1)), 0.0, 1.0);
            }
        }

        return table;
    }

    /// <summary>Converts eight-bit RGB bytes (three per pixel) into sRGB. A no-op for IsIdentity.</summary>
    public void ConvertInPlace(System.Span<byte> rgb)
    {
        if (IsIdentity)
        {
            return;
        }

        Convert(rgb);
    }

    /// <summary>Transforms eight-bit RGB bytes as they stand.</summary>
    private void Convert(System.Span<byte> rgb)
    {
        var red = _decode[0];
        var green = _decode[1];
        var blue = _decode[2];
        var m = _matrix;
        // Whole pixels only; a trailing one or two bytes are left as they stand.
        for (var offset = 0; offset + 2 < rgb.Length; offset += 3)
        {
            var r = red[rgb[offset]];
            var g = green[rgb[offset + 1]];
            var b = blue[rgb[offset + 2]];
            rgb[offset] = Encode(m[0] * r + m[1] * g + m[2] * b);
            rgb[offset + 1] = Encode(m[3] * r + m[4] * g + m[5] * b);
            rgb[offset + 2] = Encode(m[6] * r + m[7] * g + m[8] * b);
        }
    }

    private byte Encode(float linear)
    {
        // Written as !(linear > 0) so that NaN from a degenerate curve also lands on black.
        if (!(linear > 0f))
        {
            return _encode[0];
        }

        if (linear >= 1f)
        {
            return _encode[LinearSteps];
        }

        // Rounds to the nearest table step; linear 0.5 reads entry 32768.
        return _encode[(int)(linear * LinearSteps + 0.5f)];
    }

    internal static double SrgbDecode(double value) =>
        value <= 0.04045 ? value / 12.92 : System.Math.Pow((value + 0.055) / 1.055, 2.4);

    internal static double SrgbEncode(double linear) =>
        linear <= 0.0031308 ? linear * 12.92 : 1.055 * System.Math.Pow(linear, 1.0 / 2.4) - 0.055;

    private static System.Func<double, double> Gamma(double gamma) =>
        value => System.Math.Pow(value, gamma);

    private static Dictionary<string, byte[]>? ReadTagTable(System.ReadOnlySpan<byte> profile)
    {
        // Corrupt numbers must not turn into a huge pre-allocation: the count must describe
        // entries that the profile can actually contain, and every offset read is bounds-checked.
        var count = BinaryPrimitives.ReadUInt32BigEndian(profile[128..]);
        // Checking count before the multiply keeps count * 12 small; at most 1024 entries, or
        // 12288 bytes of table.
        if (count > 1024 || 132L + count * 12 > profile.Length)
        {
            return null;
        }

        var tags = new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
        for (var i = 0; i < (int)count; i++)
        {
            var entry = profile.Slice(132 + i * 12, 12);
            var signature = System.Text.Encoding.ASCII.GetString(entry[..4]);
            var offset = BinaryPrimitives.ReadUInt32BigEndian(entry[4..8]);
            var size = BinaryPrimitives.ReadUInt32BigEndian(entry[8..12]);
            // offset is widened to long so a large offset plus size cannot wrap around and pass
            // the check.
            if (offset + (long)size > profile.Length)
            {
                return null;
            }

            // When a signature repeats, the first entry wins.
            tags.TryAdd(signature, profile.Slice((int)offset, (int)size).ToArray());
        }

        return tags;
    }

    /// <summary>A tone-curve tag: a 'curv' lookup table or a 'para' parametric curve.</summary>
    internal static System.Func<double, double>? ParseCurve(byte[] tag)
    {
        if (tag.Length < 12)
        {
            return null;
        }

        if (tag.AsSpan(0, 4).SequenceEqual("curv"u8))
        {
            var count = BinaryPrimitives.ReadUInt32BigEndian(tag.AsSpan(8, 4));
            if (count == 0)
            {
                // A curv tag with no entries is the identity curve.
                return value => value;
            }

            if (count == 1)
            {
                if (tag.Length < 14)
                {
                    return null;
                }

                // A single entry is a gamma in u8Fixed8: 563 / 256 ≈ 2.2.
                return Gamma(BinaryPrimitives.ReadUInt16BigEndian(tag.AsSpan(12, 2)) / 256.0);
            }

            // 12L keeps count * 2 from overflowing; the table must fit inside the tag.
            if (count > 65536 || 12L + count * 2 > tag.Length)
            {
                return null;
            }

            var table = new double[(int)count];
            for (var i = 0; i < (int)count; i++)
            {
                table[i] = BinaryPrimitives.ReadUInt16BigEndian(tag.AsSpan(12 + i * 2, 2)) / 65535.0;
            }

            return value =>
            {
                var position = value * (table.Length - 1);
                var below = (int)System.Math.Floor(position);
                // Covers inputs at 1.0 and above, where below + 1 would run past the table.
                if (below >= table.Length - 1)
                {
                    return table[^1];
                }

                var fraction = position - below;
                return table[below] + (table[below + 1] - table[below]) * fraction;
            };
        }

        if (tag.AsSpan(0, 4).SequenceEqual("para"u8))
        {
            var functionType = BinaryPrimitives.ReadUInt16BigEndian(tag.AsSpan(8, 2));
            // Defined parameter counts for types 0–4; a corrupt or future type must not read the
            // tag past its end.
            var parameterCounts = new[] { 1, 3, 4, 5, 7 };
            if (functionType >= parameterCounts.Length || tag.Length < 12 + parameterCounts[functionType] * 4)
            {
                return null;
            }

            var p = new double[7];
            for (var i = 0; i < parameterCounts[functionType]; i++)
            {
                p[i] = S15Fixed16(tag.AsSpan(12 + i * 4, 4));
            }

            // Unused trailing parameters stay zero for the lower function types.
            var (g, a, b, c, d, e, f) = (p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
            return functionType switch
            {
                0 => value => System.Math.Pow(value, g),
                1 => value => value >= -b / a ? System.Math.Pow(a * value + b, g) : 0.0,
                2 => value => value >= -b / a ? System.Math.Pow(a * value + b, g) + c : c,
                3 => value => value >= d ? System.Math.Pow(a * value + b, g) : c * value,
                _ => value => value >= d ? System.Math.Pow(a * value + b, g) + e : c * value + f,
            };
        }

        return null;
    }

    private static double S15Fixed16(System.ReadOnlySpan<byte> bytes) =>
        BinaryPrimitives.ReadInt32BigEndian(bytes) / 65536.0;

    private static bool IsCloseToIdentity(double[,] m)
    {
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                if (System.Math.Abs(m[row, column] - (row == column ? 1.0 : 0.0)) > 0.002)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static double Determinant(double[,] m) =>
        m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
        - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
        + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

    private static double[,] Invert(double[,] m)
    {
        var d = Determinant(m);
        return new[,]
        {
            { (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) / d, (m[0, 2] * m[2, 1] - m[0, 1] * m[2, 2]) / d, (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) / d },
            { (m[1, 2] * m[2, 0] - m[1, 0] * m[2, 2]) / d, (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) / d, (m[0, 2] * m[1, 0] - m[0, 0] * m[1, 2]) / d },
            { (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]) / d, (m[0, 1] * m[2, 0] - m[0, 0] * m[2, 1]) / d, (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) / d },
        };
    }

    private static double[,] Multiply(double[,] a, double[,] b)
    {
        var result = new double[3, 3];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                result[row, column] = a[row, 0] * b[0, column] + a[row, 1] * b[1, column] + a[row, 2] * b[2, column];
            }
        }

        return result;
    }

    // sRGB primaries adapted to the ICC connection space's D50 white, as a matrix-shaper profile states them.
    private static readonly double[,] SrgbToXyz =
    {
        { 0.4360747, 0.3850649, 0.1430804 },
        { 0.2225045, 0.7168786, 0.0606169 },
        { 0.0139322, 0.0971045, 0.7141733 },
    };

    // Adobe RGB (1998), likewise adapted to D50 – the wide-gamut space much archival photography arrives in.
    private static readonly double[,] AdobeRgbToXyz =
    {
        { 0.6097559, 0.2052401, 0.1492240 },
        { 0.3111108, 0.6256560, 0.0632333 },
        { 0.0194609, 0.0608902, 0.7448387 },
    };

    public static RgbToSrgbConverter AdobeRgb { get; } =
        new([Gamma(2.19921875), Gamma(2.19921875), Gamma(2.19921875)], AdobeRgbToXyz);

    /// <summary>BT.709 primaries with the BT.709 transfer curve.</summary>
    public static RgbToSrgbConverter Bt709Coded { get; } =
        new([Bt709Decode, Bt709Decode, Bt709Decode], SrgbToXyz);
}
