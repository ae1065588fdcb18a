/*
 * Turns one FITS image header into an AstroFrameMetadata snapshot by trying, for each well-known
 * field, a fixed list of keyword spellings in order and taking the first one that yields a usable
 * value. The typed readers (FindCard, TryGetDouble, TryGetInt32, GetString) all walk the same
 * Aliases table, so its order decides which spelling wins. Map combines these readers with the
 * angle and date parsers, then copies every remaining non-structural card into OtherHeaders. All
 * tables are static and read-only after type initialisation, so no state is shared between calls.
 */
using System.Globalization;

using SytaRio.Astro.Fits;
using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// Normalises the astronomical keyword spellings produced across capture software, observatories and
/// FITS dialects into the single <see cref="AstroFrameMetadata"/> model. Alias order is authoritative:
/// the modern community standards win over obsolete synonyms, and no single telescope or camera family
/// is special-cased.
/// </summary>
public static class AstroKeywordMap
{
    /// <summary>
    /// Each array is in precedence order, and every lookup below stops at the first usable entry.
    /// Indexing with a field that has no entry throws KeyNotFoundException, so each field that
    /// callers pass needs a row here.
    /// </summary>
    private static readonly Dictionary<AstroHeaderField, string[]> Aliases = new()
    {
        [AstroHeaderField.Exposure] = ["EXPTIME", "EXPOSURE", "EXPOSURETIME"],
        [AstroHeaderField.DateObs] = ["DATE-OBS", "DATE_OBS", "DATEOBS"],
        [AstroHeaderField.ModifiedJulianDate] = ["MJD-OBS", "OBSMJD", "MJD_OBS", "MJD"],
        [AstroHeaderField.JulianDate] = ["JD-OBS", "OBSJD", "JULIAN", "JD"],
        [AstroHeaderField.Gain] = ["GAIN", "EGAIN", "ISOSPEED"],
        [AstroHeaderField.Offset] = ["OFFSET", "BLKLEVEL", "BLACKLEV"],
        [AstroHeaderField.SensorTemperature] = ["CCD-TEMP", "CCDTEMP", "SET-TEMP", "TEMPERAT"],
        [AstroHeaderField.BinningX] = ["XBINNING", "BINX", "CCDXBIN"],
        [AstroHeaderField.BinningY] = ["YBINNING", "BINY", "CCDYBIN"],
        [AstroHeaderField.Filter] = ["FILTER", "FILTER1", "FILT"],
        [AstroHeaderField.Telescope] = ["TELESCOP", "TELESCOPE"],
        [AstroHeaderField.FocalLength] = ["FOCALLEN", "FOCAL"],
        [AstroHeaderField.Instrument] = ["INSTRUME", "CAMERA", "DETNAM"],
        [AstroHeaderField.Object] = ["OBJECT", "TARGET", "OBJNAME"],
        [AstroHeaderField.PixelSizeX] = ["XPIXSZ", "PIXSIZE1", "PIXSZ1"],
        [AstroHeaderField.PixelSizeY] = ["YPIXSZ", "PIXSIZE2", "PIXSZ2"],
        [AstroHeaderField.FrameType] = ["IMAGETYP", "FRAME", "OBSTYPE", "PICTTYPE"],
        [AstroHeaderField.BayerPattern] = ["BAYERPAT", "COLORTYP", "XBAYROFF"],
        [AstroHeaderField.RightAscension] = ["OBJCTRA", "RA", "CRVAL1"],
        [AstroHeaderField.Declination] = ["OBJCTDEC", "DEC", "CRVAL2"]
    };

    /// <summary>
    /// Keeps the same order as the RightAscension row of Aliases, but also gives the unit to parse
    /// each spelling in. For example, OBJCTRA is read as hours and CRVAL1 as decimal degrees.
    /// </summary>
    private static readonly AngleAlias[] RightAscensionAliases =
    [
        new("OBJCTRA", AstroAngleUnit.SexagesimalHours),
        new("RA", AstroAngleUnit.SexagesimalHours),
        new("CRVAL1", AstroAngleUnit.DecimalDegrees)
    ];

    private static readonly AngleAlias[] DeclinationAliases =
    [
        new("OBJCTDEC", AstroAngleUnit.SexagesimalDegrees),
        new("DEC", AstroAngleUnit.SexagesimalDegrees),
        new("CRVAL2", AstroAngleUnit.DecimalDegrees)
    ];

    /// <summary>
    /// These are array-layout keywords that Map leaves out of OtherHeaders; NAXIS1, NAXIS2 and so
    /// on are filtered separately by pattern.
    /// </summary>
    private static readonly HashSet<string> StructuralKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SIMPLE", "BITPIX", "NAXIS", "EXTEND", "XTENSION", "PCOUNT", "GCOUNT", "END", "BZERO", "BSCALE", "BLANK"
    };

    /// <summary>
    /// TryParseExact tries these formats in order. The FFFFFFF specifier accepts zero to seven
    /// fraction digits, so "2023-01-02T03:04:05" also matches the first entry.
    /// </summary>
    private static readonly string[] ObservationDateFormats =
    [
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd",
        // The legacy FITS date-only form `DD/MM/YY` with a two-digit year.
        "dd/MM/yy"
    ];

    /// <summary>Returns a Bayer pattern the debayer stage will accept, or <see langword="null" /> when the value is not one.</summary>
    public static string? NormalizeBayerPattern(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Strips surrounding quotes and whitespace in layers, so " 'rggb' " becomes "RGGB".
        // Anything other than the four 2x2 layouts returns null rather than a guess.
        var pattern = raw.Trim().Trim('\'').Trim().ToUpperInvariant();
        return pattern is "RGGB" or "BGGR" or "GRBG" or "GBRG" ? pattern : null;
    }

    /// <summary>The alias list for a well-known field, in precedence order.</summary>
    public static IReadOnlyList<string> AliasesFor(AstroHeaderField field) => Aliases[field];

    /// <summary>The first present keyword for a well-known field, or <see langword="null" />.</summary>
    public static FitsCard? FindCard(FitsHeader header, AstroHeaderField field)
    {
        ArgumentNullException.ThrowIfNull(header);
        // Stops at the first spelling that exists in the header, even if its value is empty or
        // unparsable.
        foreach (var name in Aliases[field])
        {
            var card = header.Find(name);
            if (card is not null)
            {
                return card;
            }
        }

        return null;
    }

    /// <summary>Reads the first present alias as a number.</summary>
    public static bool TryGetDouble(FitsHeader header, AstroHeaderField field, out double value)
    {
        ArgumentNullException.ThrowIfNull(header);
        // A spelling that is absent or does not read as a number is passed over and the next one
        // is tried. For example, EXPTIME='abc' with EXPOSURE=30 yields 30.
        foreach (var name in Aliases[field])
        {
            if (header.TryGetDouble(name, out value))
            {
                return true;
            }
        }

        // The out value is reset so that a failed lookup always reports 0.
        value = 0;
        return false;
    }

    /// <summary>Reads the first present alias as an integer.</summary>
    public static bool TryGetInt32(FitsHeader header, AstroHeaderField field, out int value)
    {
        ArgumentNullException.ThrowIfNull(header);
        foreach (var name in Aliases[field])
        {
            if (header.TryGetInt32(name, out value))
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>Reads the first present alias as a non-blank string, or <see langword="null" />.</summary>
    public static string? GetString(FitsHeader header, AstroHeaderField field)
    {
        ArgumentNullException.ThrowIfNull(header);
        foreach (var name in Aliases[field])
        {
            // Whitespace-only values are treated as absent, so a blank FILTER falls through to
            // FILTER1.
            if (header.TryGetString(name, out var value) && value.Trim() is { Length: > 0 } text)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>Builds the host-facing deep-sky snapshot for one image extension.</summary>
    public static AstroFrameMetadata Map(FitsHdu hdu)
    {
        ArgumentNullException.ThrowIfNull(hdu);
        var header = hdu.Header;

        // Every known alias is collected, including ones absent from this header. So all alias
        // spellings are kept out of OtherHeaders even when a higher-precedence spelling supplied
        // the value.
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var aliases in Aliases.Values)
        {
            foreach (var name in aliases)
            {
                consumed.Add(name);
            }
        }

        var observedRaw = GetString(header, AstroHeaderField.DateObs);
        // julianRaw is filled only when an MJD or JD value passes the range check in
        // TryReadJulian.
        var julianObserved = TryReadJulian(header, out var julianRaw);
        var (rightAscensionRaw, rightAscension) = ResolveAngle(header, RightAscensionAliases);
        var (declinationRaw, declination) = ResolveAngle(header, DeclinationAliases);

        var others = new List<AstroHeaderEntry>();
        foreach (var card in header.Cards)
        {
            // Blank and commentary cards carry no keyword/value pair and are dropped from
            // OtherHeaders entirely.
            if (card.Kind is FitsCardKind.Blank or FitsCardKind.Commentary)
            {
                continue;
            }

            // Cards with an empty keyword are not looked up in the sets; they are labelled by
            // their kind further down instead.
            if (card.Keyword.Length > 0 && (consumed.Contains(card.Keyword) || StructuralKeywords.Contains(card.Keyword)))
            {
                continue;
            }

            // Removes NAXISn axis-length cards, for example NAXIS3. The numeric-suffix test keeps
            // unrelated keywords such as NAXISFOO in OtherHeaders.
            if (card.Keyword.StartsWith("NAXIS", StringComparison.OrdinalIgnoreCase)
                 && card.Keyword.Length > 5
                 && int.TryParse(card.Keyword.AsSpan(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                continue;
            }

            // Prefers the header's string reading of the value and falls back to the trimmed raw
            // text. Cards with no value keep a null value.
            var rendered = card.RawValue is null
                ? null
                : header.TryGetString(card.Keyword, out var text) ? text : card.RawValue.Trim();
            // A card with no keyword is labelled with its kind name in upper case, so it still has
            // a readable name.
            others.Add(new AstroHeaderEntry(card.Keyword.Length > 0 ? card.Keyword : card.Kind.ToString().ToUpperInvariant(), rendered, card.Comment));
        }

        // Width, Height and PlaneCount are clamped before the int cast so out-of-range values
        // cannot wrap. Negative sizes become 0, and the plane count is at least 1.
        var metadata = new AstroFrameMetadata
        {
            Width = (int)Math.Clamp(hdu.Width, 0, int.MaxValue),
            Height = (int)Math.Clamp(hdu.Height, 0, int.MaxValue),
            PlaneCount = (int)Math.Clamp(hdu.PlaneCount, 1, int.MaxValue),
            BitPix = hdu.BitPix,
            ExposureSeconds = TryGetDouble(header, AstroHeaderField.Exposure, out var exposure) ? exposure : null,
            ObservedRaw = observedRaw ?? julianRaw,
            Observed = TryParseObservationDate(observedRaw) ?? julianObserved,
            Gain = TryGetDouble(header, AstroHeaderField.Gain, out var gain) ? gain : null,
            Offset = TryGetDouble(header, AstroHeaderField.Offset, out var offset) ? offset : null,
            SensorTemperatureC = TryGetDouble(header, AstroHeaderField.SensorTemperature, out var temperature) ? temperature : null,
            BinningX = TryGetInt32(header, AstroHeaderField.BinningX, out var binningX) ? binningX : null,
            BinningY = TryGetInt32(header, AstroHeaderField.BinningY, out var binningY) ? binningY : null,
            BayerPattern = NormalizeBayerPattern(GetString(header, AstroHeaderField.BayerPattern)),
            Filter = GetString(header, AstroHeaderField.Filter),
            Telescope = GetString(header, AstroHeaderField.Telescope),
            Instrument = GetString(header, AstroHeaderField.Instrument),
            Object = GetString(header, AstroHeaderField.Object),
            FocalLengthMm = TryGetDouble(header, AstroHeaderField.FocalLength, out var focal) ? focal : null,
            RightAscensionRaw = rightAscensionRaw,
            RightAscensionDegrees = rightAscension,
            DeclinationRaw = declinationRaw,
            DeclinationDegrees = declination,
            PixelSizeXMicrons = TryGetDouble(header, AstroHeaderField.PixelSizeX, out var pixelX) ? pixelX : null,
            PixelSizeYMicrons = TryGetDouble(header, AstroHeaderField.PixelSizeY, out var pixelY) ? pixelY : null,
            FrameTypeRaw = GetString(header, AstroHeaderField.FrameType),
            FrameTypeSource = header.Contains("IMAGETYP") || header.Contains("FRAME") || header.Contains("OBSTYPE") || header.Contains("PICTTYPE")
                ? AstroFrameTypeSource.Keyword
                : AstroFrameTypeSource.Unknown,
            OtherHeaders = others,
            HeaderCardCount = header.Cards.Count
        };
        return metadata;
    }

    /// <summary>
    /// Returns the first non-blank alias text together with its parsed degrees. The raw text is
    /// kept even when parsing fails, giving (text, null), and later aliases are not tried in that
    /// case.
    /// </summary>
    private static (string? Raw, double? Degrees) ResolveAngle(FitsHeader header, AngleAlias[] aliases)
    {
        foreach (var alias in aliases)
        {
            if (!header.TryGetString(alias.Keyword, out var text))
            {
                continue;
            }

            var trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            return (trimmed, TryParseAngle(trimmed, alias.Unit));
        }

        return (null, null);
    }

    /// <summary>Parses a declination/right-ascension string in the given unit to degrees.</summary>
    public static double? TryParseAngle(string text, AstroAngleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (unit == AstroAngleUnit.DecimalDegrees)
        {
            return FitsHeader.TryParseFitsDouble(text, out var decimalDegrees) ? decimalDegrees : null;
        }

        // Sexagesimal accepts `h m s` / `d '` or plain `:` separation, optionally already flat.
        var fields = text.Split([' ', ':', 'h', 'm', 's', 'd', '\''], StringSplitOptions.RemoveEmptyEntries);
        // A single field is an already-flattened number. For hours it is scaled by 15 degrees per
        // hour, so "5.5" becomes 82.5.
        if (fields.Length == 1)
        {
            return FitsHeader.TryParseFitsDouble(fields[0], out var flat)
                ? unit == AstroAngleUnit.SexagesimalHours ? flat * 15 : flat
                : null;
        }

        // Only degrees-minutes or degrees-minutes-seconds are accepted; four or more fields return
        // null.
        if (fields.Length is < 2 or > 3)
        {
            return null;
        }

        // The sign is taken from the text, not from the parsed first field, because "-00 30 00"
        // parses its first field as zero. Using the text gives -0.5 instead of +0.5.
        var negative = text.TrimStart().StartsWith('-');
        if (!FitsHeader.TryParseFitsDouble(fields[0], out var degrees))
        {
            return null;
        }

        // Minutes and seconds must lie in [0, 60), so "12 75 00" is rejected rather than rolled
        // over into the next degree.
        if (!FitsHeader.TryParseFitsDouble(fields[1], out var minutes) || minutes is < 0 or >= 60)
        {
            return null;
        }

        var seconds = 0d;
        if (fields.Length == 3 && (!FitsHeader.TryParseFitsDouble(fields[2], out seconds) || seconds is < 0 or >= 60))
        {
            return null;
        }

        // Worked example: "-12:30:00" as SexagesimalDegrees gives 12 + 30/60 + 0 = 12.5, then
        // -12.5. "05h30m00s" as SexagesimalHours gives 5.5 × 15 = 82.5.
        var magnitude = Math.Abs(degrees) + (minutes / 60d) + (seconds / 3600d);
        if (unit == AstroAngleUnit.SexagesimalHours)
        {
            magnitude *= 15;
        }

        return negative ? -magnitude : magnitude;
    }

    /// <summary>Reads MJD-OBS / JD-OBS as a UTC instant.</summary>
    internal static DateTime? TryReadJulian(FitsHeader header, out string? raw)
    {
        raw = null;
        // MJD days since 1858-11-17; JD days since noon Jan 1 4713 BC. Both are UTC by convention, which is why the
        // conversion must not route through a local-time epoch and shift the instant when the host clock is not UTC.
        if (TryGetDouble(header, AstroHeaderField.ModifiedJulianDate, out var modified) && modified is > 15000 and < 100000)
        {
            // The "R" round-trip format keeps the full double so the raw text matches the stored
            // value.
            raw = modified.ToString("R", CultureInfo.InvariantCulture);
            // Adding 2400000.5 converts MJD to JD, so MJD 60000 becomes JD 2460000.5.
            return FromJulianDay(modified + 2400000.5);
        }

        if (TryGetDouble(header, AstroHeaderField.JulianDate, out var julian) && julian is > 2415000 and < 2500000)
        {
            raw = julian.ToString("R", CultureInfo.InvariantCulture);
            return FromJulianDay(julian);
        }

        return null;
    }

    /// <summary>
    /// JD 2440587.5 is the Unix epoch, so the result is the epoch plus the day difference. For
    /// example, JD 2460000.5 becomes UnixEpoch.AddDays(19413).
    /// </summary>
    private static DateTime FromJulianDay(double julianDay) => DateTime.UnixEpoch.AddDays(julianDay - 2440587.5);

    /// <summary>Parses a FITS observation timestamp, accepting the space-separated legacy form some capture software writes.</summary>
    internal static DateTime? TryParseObservationDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        // FITS mandates that an unmarked DATE-OBS is UTC, so the parse must not consult the host's local timezone.
        if (DateTime.TryParseExact(trimmed, ObservationDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exact))
        {
            // AssumeUniversal with AdjustToUniversal returns a UTC-kind value. A string that
            // carries an explicit offset is converted to UTC rather than kept local.
            return exact;
        }

        // Strings that match none of the listed formats get a lenient invariant-culture parse with
        // the same UTC handling before giving up with null.
        return DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var relaxed) ? relaxed : null;
    }

    private sealed record AngleAlias(string Keyword, AstroAngleUnit Unit);
}
