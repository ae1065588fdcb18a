using System.Globalization;
using System.Security.Cryptography;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Tiff;
using SytaRio.Services.Imaging.Formats.Tiff.Constants;
using SytaRio.Services.Imaging.Metadata.Profiles.Cicp;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;

namespace SytaRio.Services.Timelapse;

// What a frame's colour declaration amounts to.
//
// The timelapse holds every frame to one meaning of a number. A colour declaration that
// names another meaning and cannot be converted stops the run.
public sealed record FrameColorDecision(string? Name, string? Fingerprint, string? Problem, string? Conversion)
{
    // The colorimetry of the two EXIF defaults. A file that declares ColorSpace = 1 (sRGB)
    // while its primaries say Adobe is not sRGB at all: its 0..1 numbers are the Adobe
    // RGB's, and an encoder that believed the declaration would write them as sRGB.
    // Accepting a named space on faith would trade a refusal for a wrong image.
    private static readonly double[] AdobeRgbPrimaries =
        [0.6400, 0.3300, 0.2100, 0.7100, 0.1500, 0.0600];

    /// <summary>
    /// D65 white point as an (x, y) chromaticity pair, used for both EXIF defaults since Adobe RGB
    /// shares sRGB's white.
    /// </summary>
    private static readonly double[] SrgbWhite = [0.3127, 0.3290];
    /// <summary>
    /// Red, green and blue (x, y) pairs in that order, the same layout as the TIFF
    /// PrimaryChromaticities tag.
    /// </summary>
    private static readonly double[] SrgbPrimaries = [0.64, 0.33, 0.30, 0.60, 0.15, 0.06];

    public static FrameColorDecision For(
        string filePath,
        SytaRio.Services.Imaging.Metadata.ImageMetadata metadata,
        SytaRio.Services.Imaging.Metadata.ImageFrameMetadata? frame = null)
    {
        // The image's own metadata first; the frame's where the image carries none.
        var cicp = metadata.CicpProfile ?? frame?.CicpProfile;
        // A cICP decision always returns here, even when it declines, so nothing later can replace
        // it.
        if (cicp is not null)
        {
            // cICP is checked before anything else about this file: a stale ICC or gAMA
            // must never override it.
            return FromCicp(cicp);
        }

        // Coding-range tags are TIFF-only; gate on SourceFormat so a PNG/WebP/etc. frame
        // with nearby EXIF state never reaches this branch.
        var tiff = metadata.SourceFormat is TiffFormat;
        var exif = metadata.ExifProfile ?? frame?.ExifProfile;
        // Coding-range refusals come before ICC on purpose: a profile describes the colour of
        // full-range numbers, and a narrowed range would still be mis-scaled under it.
        var tiffProblem = tiff ? TiffCodingRangeProblem(exif, frame) : null;
        if (tiffProblem is not null) return tiffProblem;

        // ICC is the frame's own statement of its colour, checked before the container's
        // other declarations.
        // A frame whose profile does not convert is not given the benefit of the doubt: the
        // colour is declared, and declared-but-unreadable stops the run.
        var icc = IccBytes(metadata.IccProfile ?? frame?.IccProfile);
        if (icc is { Length: > 0 })
        {
            // The first 16 hex characters are the first 64 bits of the SHA-256, enough to tell
            // profiles apart across one run.
            var fingerprint = Convert.ToHexString(SHA256.HashData(icc))[..16];

            var converter = RgbToSrgbConverter.TryCreate(icc, out var reason);
            // The reason is kept only when no converter could be built; a usable profile carries
            // no problem.
            var profileReason = converter is null ? reason : null;

            return new FrameColorDecision(
                TimelapseFrameProbe.ProfileDescription(icc)
                ?? $"ICC profile ({icc.Length} bytes)",
                $"icc:{fingerprint}",
                profileReason,
                profileReason is null ? "icc" : null);
        }

        // PNG's colour chunks are not optional decoration: browsers honour them, and the
        // working space they describe is real data.
        var png = PngColorDeclaration.TryRead(filePath);
        if (png is not null) return FromPng(png);

        // TIFFs must pass the colorimetry cross-check; other formats take EXIF ColorSpace as it
        // stands.
        return tiff ? ForTiff(exif, filePath) : FromExif(exif, filePath);
    }

    // TIFF coding-range tags (ReferenceBlackWhite, TransferRange) that record anything other
    // than the full range of the frame's bit depth are declined: the encoder does not expand
    // them.
    private static FrameColorDecision? TiffCodingRangeProblem(
        ExifProfile? exif,
        SytaRio.Services.Imaging.Metadata.ImageFrameMetadata? frame)
    {
        if (exif is null) return null;

        var decoded = frame?.GetTiffMetadata();
        // Without a recorded depth the full range is unknown, so any recorded range is
        // declined.
        ushort bits = decoded is not null ? decoded.BitsPerSample.Channel0 : (ushort)0;
        // The full-range white is 2^bits - 1, for example 255 at 8 bits or 65535 at 16. Outside
        // 1..32 it is NaN, which equals nothing, so Full fails and any recorded range is declined.
        double white = bits is > 0 and <= 32 ? Math.Pow(2, bits) - 1 : double.NaN;
        // An unknown photometric interpretation is treated as RGB, so its tags are still judged
        // rather than skipped.
        var rgbLike = decoded?.PhotometricInterpretation is null
            or TiffPhotometricInterpretation.Rgb;
        // RGB frames are included here as well, so TransferRange is checked for them too, not only
        // for YCbCr.
        var ycbcr = rgbLike
                    || decoded?.PhotometricInterpretation == TiffPhotometricInterpretation.YCbCr;

        if (rgbLike
            && exif.TryGetValue<Rational[]>(ExifTag.ReferenceBlackWhite, out var referenceBlackWhite)
            && referenceBlackWhite.Value is { } refValues)
        {
            // A zero denominator becomes NaN and therefore never counts as full range.
            var expanded = refValues.Select(ToDouble).ToList();
            if (!Full(expanded, white))
                return new FrameColorDecision(
                    "TIFF coding range",
                    "tiff:reference-black-white",
                    "the TIFF declares a coding range (ReferenceBlackWhite) the encoder does not expand",
                    null);
        }

        // Runs even after ReferenceBlackWhite passed: both tags must describe the full range.
        if (ycbcr
            && exif.TryGetValue<ushort[]>(ExifTag.TransferRange, out var transferRange)
            && transferRange.Value is { } rangeValues)
        {
            var values = rangeValues.Select(value => (double)value).ToList();
            if (!Full(values, white))
                return new FrameColorDecision(
                    "TIFF transfer range",
                    "tiff:transfer-range",
                    "the TIFF declares a transfer range the encoder does not apply",
                    null);
        }

        return null;
    }

    // Three channels, each exactly [0, white].
    private static bool Full(IReadOnlyList<double> values, double white) =>
        values.Count == 6 && values.Select((value, i) => value == (i % 2 == 0 ? 0 : white)).All(ok => ok);

    private static double ToDouble(Rational value) =>
        value.Denominator == 0u ? double.NaN : value.Numerator / (double)value.Denominator;

    private static FrameColorDecision ForTiff(
        ExifProfile? exif,
        string filePath)
    {
        var decoded = FromExif(exif, filePath);

        // EXIF refusals, such as an unreachable DCF block, are returned unchanged.
        if (decoded.Problem is not null) return decoded;

        // EXIF's sRGB declaration must agree with the colorimetry tags before it is
        // trusted: a TIFF with ColorSpace = 1, a transfer function or foreign primaries
        // would otherwise be written as sRGB with uncorrected 0..1 numbers.
        if (decoded.Fingerprint is "exif:srgb" or "exif:adobergb")
        {
            // Non-null here: an "exif:" fingerprint comes only from FromExif with an EXIF profile
            // present.
            var (hasTransfer, white, primaries) = TiffColorimetryTags(exif!);
            if (hasTransfer)
                return new FrameColorDecision(
                    "TIFF transfer function",
                    "tiff:transfer",
                    "the TIFF declares a transfer function the encoder does not convert",
                    null);
            // Only the primaries depend on the space; the white point is checked against D65 for
            // both.
            var expectedPrimaries = decoded.Fingerprint == "exif:srgb"
                ? SrgbPrimaries
                : AdobeRgbPrimaries;
            // An absent tag does not contradict; only a present tag with other values does.
            if ((white is not null && !Exactly(white, SrgbWhite))
                || (primaries is not null && !Exactly(primaries, expectedPrimaries)))
                return new FrameColorDecision(
                    "TIFF chromaticities",
                    "tiff:chromaticities",
                    "the TIFF's white point or primaries contradict its EXIF colour space",
                    null);
            // The tags agree or are absent, so the EXIF conversion ("adobe-rgb" or none) stands.
            return decoded;
        }

        // No EXIF sRGB or Adobe RGB: the TIFF's own colorimetry tags, if any, decide.
        return FromTiffColorimetry(exif) ?? decoded;
    }

    // (Transfer, WhitePoint, Primaries) in one exif read; hasTransfer is false when the tag
    // is absent or empty, the others are null when absent.
    private static (bool hasTransfer, Rational[]? white, Rational[]? primaries) TiffColorimetryTags(
        ExifProfile exif) =>
        (
            exif.TryGetValue<ushort[]>(ExifTag.TransferFunction, out var transfer) && transfer.Value is { Length: > 0 },
            exif.TryGetValue<Rational[]>(ExifTag.WhitePoint, out var white) ? white.Value : null,
            exif.TryGetValue<Rational[]>(ExifTag.PrimaryChromaticities, out var primaries) ? primaries.Value : null);

    // Match within 1e-9; a missing tag, a different count or a zero denominator does not
    // match.
    private static bool Exactly(Rational[]? values, double[] expected) =>
        values is not null
        && values.Length == expected.Length
        && values.Select((value, i) => value.Denominator != 0u
                                       && Math.Abs(value.Numerator / (double)value.Denominator - expected[i]) <
                                       1e-9)
            .All(ok => ok);

    // A TIFF whose white point and primaries are sRGB's and that declares no transfer
    // function is decoded with a gamma of 2.2.
    private static FrameColorDecision? FromTiffColorimetry(ExifProfile? exif)
    {
        if (exif is null) return null;
        var (hasTransfer, white, primaries) = TiffColorimetryTags(exif);
        // No colorimetry tags at all: the EXIF result, possibly empty, is used instead.
        if (!hasTransfer && white is null && primaries is null) return null;
        if (hasTransfer)
            return new FrameColorDecision(
                "TIFF transfer function",
                "tiff:transfer",
                "the TIFF declares a transfer function the encoder does not convert",
                null);
        // Exactly is false on null, so a white point without primaries, or the reverse, is
        // declined as well.
        if (!Exactly(white, SrgbWhite) || !Exactly(primaries, SrgbPrimaries))
            return new FrameColorDecision(
                "TIFF chromaticities",
                "tiff:chromaticities",
                "the TIFF declares a white point or primaries the encoder does not convert",
                null);

        // The exponent applied is 1/2.2, about 0.4545.
        const double gamma = 1.0 / 2.2;
        // "R" round-trips, so ConverterFor parses back the identical double.
        var encoded = gamma.ToString("R", CultureInfo.InvariantCulture);
        return new FrameColorDecision(
            "TIFF sRGB primaries, gamma 2.2",
            "tiff:srgb-gamma22",
            null,
            $"gamma:{encoded}");
    }

    // The frame's ICC profile exactly as stored in the file.
    private static byte[]? IccBytes(IccProfile? profile)
    {
        try
        {
            // The bytes are used both to fingerprint and to build the converter, so both see the
            // same profile.
            return profile?.ToByteArray();
        }
        catch
        {
            // The framework can hold a profile it cannot serialise back out; its bytes are
            // then not recoverable.
            return null;
        }
    }

    // A frame's own cICP is its statement of its colour, so a conversion is judged on the
    // named space alone, never on what the format's other tags say.
    private static FrameColorDecision FromCicp(CicpProfile cicp)
    {
        var invariant = CultureInfo.InvariantCulture;
        var name =
            $"cICP {(byte)cicp.ColorPrimaries}/{(byte)cicp.TransferCharacteristics}/{(byte)cicp.MatrixCoefficients}/{(cicp.FullRange ? 1 : 0)}";
        // Dropping the "cICP " prefix gives, for example, "cicp:1/13/0/1".
        var fingerprint = $"cicp:{name[5..]}";

        // Only the working space's declaration - full-range RGB in BT.709 primaries - is
        // converted. Everything else stays declined, but under its real colorimetry, never
        // renamed "uncalibrated".
        if (cicp.MatrixCoefficients is not CicpMatrixCoefficients.Identity
            || !cicp.FullRange
            || cicp.ColorPrimaries is not CicpColorPrimaries.ItuRBt709_6)
            return new FrameColorDecision(
                name,
                fingerprint,
                "the frame declares (cICP) a colour space other than full-range RGB in BT.709 primaries",
                null);

        // An sRGB transfer curve needs no conversion, so it yields null with no problem attached.
        // Anything not listed becomes the "unsupported" sentinel.
        var conversion = cicp.TransferCharacteristics switch
        {
            CicpTransferCharacteristics.Iec61966_2_1 => null,
            CicpTransferCharacteristics.Linear => "gamma:1",
            CicpTransferCharacteristics.ItuRBt709_6
                or CicpTransferCharacteristics.ItuRBt601_7
                or CicpTransferCharacteristics.ItuRBt2020_2_10bit
                or CicpTransferCharacteristics.ItuRBt2020_2_12bit => "bt709-curve",
            CicpTransferCharacteristics.Gamma2_2 =>
                $"gamma:{(1.0 / 2.2).ToString("R", invariant)}",
            CicpTransferCharacteristics.Gamma2_8 =>
                $"gamma:{(1.0 / 2.8).ToString("R", invariant)}",
            _ => "unsupported",
        };

        // The sentinel never leaves this method; callers see a stated problem instead.
        return conversion is not "unsupported"
            ? new FrameColorDecision(name, fingerprint, null, conversion)
            : new FrameColorDecision(
                name,
                fingerprint,
                "the frame declares (cICP) a transfer curve the encoder does not convert",
                null);
    }

    // sRGB wins over the gAMA/cHRM pair: browsers give sRGB priority, and the files that use
    // it (often with a leftover gAMA) name the space by the chunk they mean it by.
    private static FrameColorDecision FromPng(PngColorDeclaration png)
    {
        // An incomplete walk is refused before anything else, since a chunk that was not reached
        // could have overridden what was read.
        if (!png.Complete)
            return new FrameColorDecision(
                "PNG colour chunks",
                "png:incomplete",
                "the PNG's colour chunks could not all be read within the limits",
                null);
        // A PNG reaching here has an iCCP chunk that produced no usable profile bytes above, so it
        // is declined rather than ignored.
        if (png.HasIccProfile)
            return new FrameColorDecision("PNG ICC profile", "png:iccp", "the PNG's ICC profile cannot be read", null);
        if (png.HasSrgbChunk) return new FrameColorDecision("sRGB (PNG)", "png:srgb", null, null);

        // Problem is only non-null when there is no sRGB chunk and cHRM differs from sRGB, so it
        // is checked before gamma.
        if (png.Problem is { } problem) return new FrameColorDecision("PNG chromaticities", "png:chrm", problem, null);

        if (png.EffectiveGamma is { } gamma)
        {
            // Five decimals keep the name and fingerprint stable, for example 1/2.2 gives
            // "0.45455", while the conversion keeps the full value.
            var readable = gamma.ToString("0.#####", CultureInfo.InvariantCulture);
            return new FrameColorDecision(
                $"PNG gamma {readable}",
                $"png:gamma={readable}",
                null,
                $"gamma:{gamma.ToString("R", CultureInfo.InvariantCulture)}");
        }

        // No colour chunks at all: nothing is declared.
        return new FrameColorDecision(null, null, null, null);
    }

    private static FrameColorDecision FromExif(
        ExifProfile? exif,
        string filePath)
    {
        if (exif is null
            || !exif.TryGetValue<ushort>(ExifTag.ColorSpace, out var space))
            return new FrameColorDecision(null, null, null, null);

        // The EXIF ColorSpace values are 1 = sRGB, 2 = Adobe RGB and 0xFFFF = uncalibrated.
        switch (space.Value)
        {
            case 1:
                return new FrameColorDecision("sRGB (EXIF)", "exif:srgb", null, null);
            case 2:
                return new FrameColorDecision("Adobe RGB (EXIF)", "exif:adobergb", null, "adobe-rgb");
            case 0xFFFF:
                // An uncalibrated file is Adobe RGB only when its EXIF interoperability block
                // says so by the index "R03"; any other index leaves it uncalibrated.
                var interop = DcfInteropReader.Read(filePath);
                if (interop.Inconclusive)
                    return new FrameColorDecision(
                        "Uncalibrated (EXIF)",
                        "exif:uncalibrated",
                        "the EXIF interoperability block could not be reached within the limits",
                        null);
                return interop.Index == "R03"
                    ? new FrameColorDecision(
                        "Adobe RGB (DCF)",
                        "exif:adobergb",
                        null,
                        "adobe-rgb")
                    : new FrameColorDecision("Uncalibrated (EXIF)", "exif:uncalibrated", null, null);
            default:
                var readable = space.Value.ToString(CultureInfo.InvariantCulture);
                // Other values are recorded under their number with no conversion and no problem.
                return new FrameColorDecision($"EXIF colour space {readable}", $"exif:{readable}", null, null);
        }
    }

    // Turns a decision's conversion into the converter the frame needs. A conversion the run
    // does not understand stops it - an encoded series with frames decoded under two
    // different rules would silently hold different numbers.
    //
    // icc is the frame's own ICC profile.
    public static RgbToSrgbConverter? ConverterFor(string? conversion, byte[]? icc)
    {
        if (conversion is null) return null;
        if (conversion == "icc")
        {
            // The converter is rebuilt from the bytes; a profile that does not convert throws
            // rather than returning null, which would mean "already sRGB".
            if (icc is { Length: > 0 } &&
                RgbToSrgbConverter.TryCreate(icc, out _) is { } iccConverter)
                return iccConverter;
            throw new InvalidOperationException("the frame's ICC profile cannot be converted");
        }

        if (conversion == "adobe-rgb") return RgbToSrgbConverter.AdobeRgb;
        if (conversion == "bt709-curve") return RgbToSrgbConverter.Bt709Coded;
        // "gamma:" is six characters long. The exponent must be positive, so zero, negative or
        // unparsable values fall through to the throw.
        if (conversion.StartsWith("gamma:", StringComparison.Ordinal) &&
            double.TryParse(conversion[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out var exponent) &&
            exponent > 0)
            return RgbToSrgbConverter.FromGamma(exponent);
        throw new InvalidOperationException($"unknown colour conversion {conversion}");
    }
}
