/*
 * Rasterises a watermark, either text or a decoded image, into a premultiplied Skia bitmap sized
 * to its rotated bounds, and returns it as an unpremultiplied Rgba32 pixel array in a
 * WatermarkStamp. Render normalises the settings, resolves the size in output pixels and
 * dispatches on the kind. The text path picks a typeface that covers the characters, then splits
 * each line into direction runs and script runs. It shapes these with HarfBuzz into one glyph
 * array per line and draws outer glow, fill and inner glow from that shared layout inside one
 * opacity layer. Both paths size the bitmap through BitmapSize, which applies the pixel cap before
 * any bitmap is allocated.
 */
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.PixelFormats;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System.Globalization;
using System.Text;

namespace SytaRio.Services.Watermark;

/// <summary>
/// Stateless renderer. Sizes named "output" are in output pixels, and multiplying them by scale
/// gives bitmap pixels.
/// </summary>
public static class WatermarkStampRenderer
{
    /// <summary>
    /// The blur sigma is a third of the glow reach, so a reach of 60 pixels blurs with sigma 20 and
    /// the falloff has mostly faded by the reach.
    /// </summary>
    private const float SigmaPerDistance = 1f / 3f;
    /// <summary>
    /// Each glow is drawn this many times over itself, which stacks its alpha and makes the glow
    /// denser than a single pass.
    /// </summary>
    private const int GlowPasses = 2;
    /// <summary>
    /// Extra padding in output pixels added on each side beyond the outer glow reach, so
    /// antialiased glyph edges are not cut off at the bitmap border.
    /// </summary>
    private const float EdgeAllowance = 2f;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 pixels. BitmapSize checks this against both the unscaled and
    /// the scaled rotated size.
    /// </summary>
    public const long MaxStampPixels = 64L * 1024L * 1024L;
    /// <summary>
    /// A cap on the decoded logo's own pixel count, checked from the codec header before the full
    /// decode happens.
    /// </summary>
    public const long MaxLogoPixels = 32L * 1024L * 1024L;

    public static WatermarkStamp Render(
        WatermarkSettings settings, int baseWidth, int baseHeight, double scale)
    {
        // A zero, negative, NaN or infinite scale would produce degenerate or non-finite bitmap
        // sizes, so it is refused before any work starts.
        if (scale <= 0 || !double.IsFinite(scale))
            throw new ArgumentOutOfRangeException(nameof(scale));
        var s = settings.Normalized();
        // The size comes back in output pixels: the font size for text, or the drawn width for an
        // image. Each render path multiplies it by scale.
        float sizeOutput = (float)WatermarkGeometry.ResolveSizePixels(
            s, baseWidth, baseHeight);
        return s.Kind == WatermarkKind.Image
            ? RenderImage(s, sizeOutput, (float)scale)
            : RenderText(s, sizeOutput, (float)scale);
    }

    private static WatermarkStamp RenderText(
        WatermarkSettings s, float sizeOutput, float scale)
    {
        // Carriage returns are dropped so that both "\r\n" and "\n" endings split into the same
        // lines. An empty text still yields one empty line.
        var lines = s.Text.Replace("\r", "").Split('\n');
        using var typeface = ResolveTypeface(s.FontFamily, s.Bold, s.Italic, s.Text);
        // Subpixel positioning with no hinting and linear metrics keeps glyph advances
        // proportional to the scaled size, so layouts at different scales stay consistent.
        var font = new SKFont(typeface, sizeOutput * scale)
        {
            Edging = SKFontEdging.Antialias, Subpixel = true,
            Hinting = SKFontHinting.None, LinearMetrics = true,
        };
        // The font and the bitmap are disposed in finally blocks because they are created with
        // plain constructors rather than with using.
        try
        {
            using var shaper = new SKShaper(typeface);
            // Each line is shaped once here. Every draw pass then reuses these glyphs and
            // positions, so glow and fill line up exactly.
            var shaped = lines.Select(line => ShapeLine(line, font, shaper)).ToArray();
            float lineSpacing = font.Spacing;
            // Ascent is negative in Skia, so negating it gives the distance from the top of a line
            // box down to its baseline.
            float baselineFromTop = -font.Metrics.Ascent;
            float minLeft = 0, maxRight = 0;
            using var measure = new SKPaint(font);
            for (int i = 0; i < lines.Length; i++)
            {
                // Empty lines add nothing to the horizontal extent, but they still count toward
                // the height through lines.Length.
                if (lines[i].Length == 0) continue;
                var bounds = new SKRect();
                // The measured bounds catch ink that sticks out past the advance, such as a left
                // overhang on an italic first letter. The shaped width catches advances wider than
                // the ink.
                measure.MeasureText(lines[i], ref bounds);
                minLeft = MathF.Min(minLeft, bounds.Left);
                maxRight = MathF.Max(maxRight, MathF.Max(shaped[i].Width, bounds.Right));
            }
            // Both dimensions are at least one output pixel (scale bitmap pixels), which keeps
            // whitespace-only text from producing a zero-sized bitmap.
            float textWidth = MathF.Max(scale, maxRight - minLeft);
            float textHeight = MathF.Max(scale, lineSpacing * lines.Length);

            // Glow distance is a percentage of the size. With sizeOutput 100, Distance 30 and
            // scale 2, outerReach = 100 × 30 / 100 × 2 = 60 bitmap pixels.
            float outerReach = (s.OuterGlow.Enabled
                ? sizeOutput * (float)s.OuterGlow.Distance / 100f : 0) * scale;
            float innerReach = (s.InnerGlow.Enabled
                ? sizeOutput * (float)s.InnerGlow.Distance / 100f : 0) * scale;
            // The reach is rounded up in output pixels before the edge allowance is added and the
            // result scaled back. For reach 60 at scale 2: (ceil(30) + 2) × 2 = 64. The inner glow
            // stays inside the glyphs, so it needs no padding.
            float pad = (MathF.Ceiling(outerReach / scale) + EdgeAllowance) * scale;
            float unrotatedWidth = textWidth + 2 * pad;
            float unrotatedHeight = textHeight + 2 * pad;

            (int w, int h) = BitmapSize(
                unrotatedWidth, unrotatedHeight, s.RotationDegrees, scale);
            // The bitmap is allocated with plain new and disposed in the finally below. BitmapSize
            // has already refused oversized dimensions by this point.
            var surface = new SKBitmap(new SKImageInfo(
                w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
            try
            {
                using var canvas = new SKCanvas(surface);
                canvas.Clear(SKColors.Transparent);
                // Moving the origin to the bitmap centre, rotating, then stepping back by half the
                // unrotated size centres the unrotated box in the rotated bounds for any angle.
                canvas.Translate(w / 2f, h / 2f);
                canvas.RotateDegrees((float)s.RotationDegrees);
                canvas.Translate(-unrotatedWidth / 2f, -unrotatedHeight / 2f);
                // Subtracting minLeft (zero or negative) moves the text right by any left
                // overhang, so its leftmost ink starts at the padding edge.
                float x = pad - minLeft;
                float baseline = pad + baselineFromTop;

                using (var opacity = new SKPaint
                {
                    Color = SKColors.Black.WithAlpha(
                        (byte)Math.Round(s.Opacity * 255))
                })
                {
                    canvas.SaveLayer(opacity);

                    // An Outer blur paints only outside the glyph shapes, so the glow surrounds
                    // the text without tinting the letters.
                    if (outerReach > 0)
                    {
                        using var glow = new SKPaint
                        {
                            IsAntialias = true,
                            Color = ParseColor(s.OuterGlow.Color, SKColors.Black),
                            MaskFilter = SKMaskFilter.CreateBlur(
                                SKBlurStyle.Outer, outerReach * SigmaPerDistance)
                        };
                        for (int n = 0; n < GlowPasses; n++)
                            DrawLines(canvas, shaped, font, glow, x, baseline,
                                lineSpacing);
                    }

                    // The fill uses white when the colour string does not parse.
                    using (var fill = new SKPaint
                    {
                        IsAntialias = true,
                        Color = ParseColor(s.Color, SKColors.White)
                    })
                        DrawLines(canvas, shaped, font, fill, x, baseline,
                            lineSpacing);

                    // Each pass draws the glyphs in the glow colour into its own layer, then
                    // erases them with a blurred DstOut copy. The erase is strongest deep inside
                    // each glyph and weakest near its edges, so the colour that survives hugs the
                    // outlines from within.
                    if (innerReach > 0)
                    {
                        using var clipped = new SKPaint
                        {
                            IsAntialias = true,
                            Color = ParseColor(s.InnerGlow.Color, SKColors.White)
                        };
                        using var paint = new SKPaint
                        {
                            IsAntialias = true,
                            Color = SKColors.Black,
                            BlendMode = SKBlendMode.DstOut,
                            MaskFilter = SKMaskFilter.CreateBlur(
                                SKBlurStyle.Normal, innerReach * SigmaPerDistance)
                        };
                        for (int n = 0; n < GlowPasses; n++)
                        {
                            // A separate layer limits the DstOut erase to this pass's glow pixels.
                            // Without it, the fill below would be punched out as well.
                            canvas.SaveLayer();
                            DrawLines(canvas, shaped, font, clipped, x, baseline,
                                lineSpacing);
                            DrawLines(canvas, shaped, font, paint, x, baseline,
                                lineSpacing);
                            canvas.Restore();
                        }
                    }

                    canvas.Restore();
                }
                // ToStamp copies the pixels out before the finally disposes the bitmap.
                return ToStamp(surface);
            }
            finally { surface.Dispose(); }
        }
        finally { font.Dispose(); }
    }

    /// <summary>
    /// Lays out and draws the already-positioned lines. Split out so the
    /// outer-glow, fill and inner-glow passes share an identical layout.
    /// </summary>
    private static void DrawLines(
        SKCanvas canvas, ShapedLine[] lines, SKFont font, SKPaint paint,
        float x, float baseline, float spacing)
    {
        // Line i sits at baseline + i × spacing. Empty lines are skipped but still take their
        // slot, so blank lines in the text leave vertical gaps.
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Glyphs.Length == 0) continue;
            using var builder = new SKTextBlobBuilder();
            // A positioned run keeps HarfBuzz's per-glyph positions, including kerning and mark
            // placement, instead of the font's default advances.
            var buffer = builder.AllocatePositionedRun(
                font, lines[i].Glyphs.Length);
            buffer.SetGlyphs(lines[i].Glyphs);
            buffer.SetPositions(lines[i].Positions);
            using var blob = builder.Build();
            // The positions already include each run's x offset from ShapeLine, so x only adds the
            // line's left padding.
            canvas.DrawText(blob, x, baseline + i * spacing, paint);
        }
    }

    /// <summary>
    /// Splits a line at every script boundary. Combining marks, joiners and
    /// unassigned code points have no script of their own and take the one
    /// before them (or the line's first script), since splitting there would
    /// reorder a mark away from its base letter.
    /// </summary>
    internal static List<(string Text, Script Script)> SplitScripts(string text)
    {
        // An empty string returns an empty list, and ShapeLine never calls this with one because
        // it handles empty lines itself.
        var runs = new List<(string Text, Script Script)>();
        if (text.Length == 0) return runs;
        // Scripts are stored per UTF-16 code unit, so both halves of a surrogate pair get the same
        // script and a slice never splits a pair.
        var scripts = new Script[text.Length];
        int index = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            Script script = UnicodeFunctions.Default.GetScript((uint)rune.Value);
            for (int i = 0; i < rune.Utf16SequenceLength; i++)
                scripts[index++] = script;
        }
        // Neutral characters before the first real script take that script. For "12 abc" the
        // digits and space become Latin, giving one run. An all-neutral line stays Common.
        Script resolved = scripts.FirstOrDefault(
            s => !Neutral(s), Script.Common);
        for (int i = 0; i < scripts.Length; i++)
        {
            if (Neutral(scripts[i])) scripts[i] = resolved;
            else resolved = scripts[i];
        }
        int start = 0;
        // Each run ends where the script changes or at the end of the text. For "abc" followed by
        // Hebrew letters, this gives a Latin run and a Hebrew run.
        for (int i = 1; i <= text.Length; i++)
        {
            if (i == text.Length || scripts[i] != scripts[start])
            {
                runs.Add((text[start..i], scripts[start]));
                start = i;
            }
        }
        return runs;
    }

    /// <summary>
    /// Partitions a line into maximal runs of one direction. The first strong
    /// letter sets the line's direction; digits count as left-to-right, marks
    /// take the class before them, and neutral characters take the direction
    /// of their neighbours when both agree, otherwise the line's.
    /// </summary>
    internal static List<(string Text, bool RightToLeft)> SplitRuns(
        string line, out bool baseRightToLeft)
    {
        // Classes per code unit: 0 neutral, 1 right-to-left letter, 2 left-to-right letter, 3
        // digit. Marks copy the class of the rune before them.
        var classes = new int[line.Length];
        int index = 0;
        int previousStrongScript = 0;
        foreach (Rune rune in line.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            bool strong = category is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter;
            int strength = category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark
                ? previousStrongScript
                : category == UnicodeCategory.DecimalDigitNumber ? 3
                : strong && IsRightToLeftScript(UnicodeFunctions.Default.GetScript(
                    (uint)rune.Value)) ? 1
                : strong ? 2
                : 0;
            for (int i = 0; i < rune.Utf16SequenceLength; i++)
                classes[index++] = strength;
            previousStrongScript = strength;
        }
        // Digits (3) are excluded when looking for the first strong character, so a line starting
        // with digits followed by Hebrew still gets a right-to-left base. A line with no letters
        // is left-to-right.
        int firstStrong = Array.FindIndex(classes, k => k == 1 || k == 2);
        baseRightToLeft = firstStrong >= 0 && classes[firstStrong] == 1;
        int paragraph = baseRightToLeft ? 1 : 2;
        // Once the base direction is fixed, digits are treated as left-to-right so they keep their
        // written order inside right-to-left text.
        for (int i = 0; i < classes.Length; i++)
            if (classes[i] == 3) classes[i] = 2;
        var resolved = new int[line.Length];
        int last = paragraph;
        for (int i = 0; i < line.Length; )
        {
            if (classes[i] != 0)
            {
                resolved[i] = classes[i]; last = classes[i]; i++;
                continue;
            }
            int end = i;
            while (end < line.Length && classes[end] == 0) end++;
            // A neutral stretch takes the class of its neighbours when both agree, and the
            // paragraph class otherwise. Line start and end count as the paragraph class. In "abc
            // " followed by Hebrew, the space lies between 2 and 1, so it takes the paragraph
            // class 2.
            int next = end < line.Length ? classes[end] : paragraph;
            int fill = last == next ? last : paragraph;
            for (int j = i; j < end; j++) resolved[j] = fill;
            i = end;
        }
        var runs = new List<(string, bool)>();
        int start = 0;
        for (int i = 1; i <= line.Length; i++)
        {
            if (i == line.Length || resolved[i] != resolved[start])
            {
                // Runs keep logical order. ShapeLine reorders them for display.
                runs.Add((line[start..i], resolved[start] == 1));
                start = i;
            }
        }
        return runs;
    }

    /// <summary>
    /// Scripts listed here make a strong letter count as right-to-left in SplitRuns. Any script not
    /// listed counts as left-to-right.
    /// </summary>
    private static bool IsRightToLeftScript(Script script)
        => script == Script.Hebrew || script == Script.Arabic
        || script == Script.Syriac || script == Script.Thaana
        || script == Script.Nko || script == Script.Samaritan
        || script == Script.Mandaic || script == Script.Adlam
        || script == Script.MendeKikakui || script == Script.ImperialAramaic
        || script == Script.Phoenician || script == Script.Lydian
        || script == Script.Kharoshthi || script == Script.Avestan
        || script == Script.InscriptionalParthian
        || script == Script.InscriptionalPahlavi
        || script == Script.PsalterPahlavi
        || script == Script.OldSouthArabian
        || script == Script.OldNorthArabian || script == Script.Nabataean
        || script == Script.Palmyrene || script == Script.Hatran
        || script == Script.OldTurkic || script == Script.HanifiRohingya
        || script == Script.Cypriot;

    /// <summary>
    /// Glyphs and Positions are parallel arrays in display order across the whole line. Width is
    /// the summed advance, and Runs lists the shaped pieces left to right.
    /// </summary>
    internal sealed record ShapedLine(
        ushort[] Glyphs,
        SKPoint[] Positions,
        float Width,
        IReadOnlyList<ShapedRun> Runs);

    /// <summary>
    /// One contiguous same-script, same-direction slice of a line:
    /// <see cref="X"/> is where it starts on the line's baseline and
    /// <see cref="Width"/> its advance.
    /// </summary>
    internal sealed record ShapedRun(
        string Text, bool RightToLeft, Script Script, float X, float Width);

    /// <summary>
    /// An empty line returns empty arrays and zero width, which DrawLines skips and the measuring
    /// loop ignores.
    /// </summary>
    internal static ShapedLine ShapeLine(
        string line, SKFont font, SKShaper shaper)
    {
        if (line.Length == 0)
            return new ShapedLine(
                Array.Empty<ushort>(), Array.Empty<SKPoint>(), 0, Array.Empty<ShapedRun>());

        var groups = SplitRuns(line, out bool baseRightToLeft);
        var ordered = new List<(string Text, bool RightToLeft, Script Script)>();
        // For a right-to-left base the direction groups are reversed, and inside a right-to-left
        // group the script parts are reversed. Together these turn logical order into
        // left-to-right display order before shaping.
        foreach (var group in baseRightToLeft ? groups.AsEnumerable().Reverse() : groups)
        {
            var parts = SplitScripts(group.Text).Select(
                part => (part.Text, group.RightToLeft, part.Script));
            ordered.AddRange(group.RightToLeft ? parts.Reverse() : parts);
        }
        var glyphs = new List<ushort>();
        var points = new List<SKPoint>();
        var followedRuns = new List<ShapedRun>();
        float x = 0;
        using var paint = new SKPaint(font);
        foreach (var (text, rightToLeft, script) in ordered)
        {
            using var buffer = new HarfBuzzSharp.Buffer();
            buffer.AddUtf16(text);
            // Guessed properties are overridden with the run's own script and direction, so
            // HarfBuzz does not re-infer them from ambiguous characters.
            buffer.GuessSegmentProperties();
            buffer.Script = script;
            buffer.Direction = rightToLeft ? Direction.RightToLeft : Direction.LeftToRight;
            // Shaping at offset x places this run's glyph positions directly after the previous
            // run, and x then advances by the run width. The casts to ushort hold Skia glyph ids.
            var result = shaper.Shape(buffer, x, 0, paint);
            for (int i = 0; i < result.Codepoints.Length; i++)
            {
                glyphs.Add((ushort)result.Codepoints[i]);
                points.Add(result.Points[i]);
            }
            followedRuns.Add(new ShapedRun(text, rightToLeft, script, x, result.Width));
            x += result.Width;
        }
        return new ShapedLine(
            glyphs.ToArray(), points.ToArray(), x, followedRuns);
    }

    /// <summary>
    /// True for scripts that belong to no writing system of their own:
    /// Common, Inherited and Unknown.
    /// </summary>
    internal static bool Neutral(Script s) =>
        s == Script.Common || s == Script.Inherited || s == Script.Unknown;

    /// <summary>
    /// Bounds of a w×h rectangle rotated by the given degrees, rounded up to
    /// whole pixels and at least one pixel each way.
    /// </summary>
    internal static (double Width, double Height) RotatedBounds(
        double w, double h, double degrees)
    {
        // Ceiling and a floor of one keep the result a whole, non-empty pixel size. A bound of 0.3
        // becomes 1.
        var (width, height) = WatermarkGeometry.RotatedBounds(w, h, degrees);
        return (Math.Max(1, Math.Ceiling(width)), Math.Max(1, Math.Ceiling(height)));
    }

    /// <summary>
    /// Pixel size of the rotated stamp. Refused up front when either the
    /// unscaled or the scaled size crosses the 64 megapixel cap.
    /// </summary>
    private static (int Width, int Height) BitmapSize(
        double unrotatedWidth, double unrotatedHeight, double degrees, float scale)
    {
        // Non-finite products, such as those from huge sizes, are refused along with any area over
        // the cap. The message and arguments always state 64 megapixels.
        void RefuseOverBudget(double width, double height)
        {
            double pixelDensity = width * height;
            if (!double.IsFinite(pixelDensity) || pixelDensity > MaxStampPixels)
                throw new WatermarkException(WatermarkFailureKind.StampTooLarge,
                    $"The watermark would be {width:0}×{height:0} pixels; the limit is 64 megapixels.",
                    [width.ToString("0"), height.ToString("0"), "64"]);
        }
        var (natW, natH) = RotatedBounds(
            unrotatedWidth / scale, unrotatedHeight / scale, degrees);
        RefuseOverBudget(natW, natH);
        var (w, h) = RotatedBounds(unrotatedWidth, unrotatedHeight, degrees);
        RefuseOverBudget(w, h);
        return ((int)w, (int)h);
    }

    private static WatermarkStamp ToStamp(SKBitmap premultiplied)
    {
        // The read-back converts premultiplied pixels to unpremultiplied RGBA bytes, four per
        // pixel, so RowBytes equals width × 4 and the array holds every row with no gaps.
        var target = new SKImageInfo(
            premultiplied.Width, premultiplied.Height,
            SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = new Rgba32[target.Width * target.Height];
        using var source = premultiplied.PeekPixels()
            ?? throw new InvalidOperationException("The watermark bitmap has no pixels.");
        unsafe
        {
            // fixed pins the managed array so Skia can write straight into it through the raw
            // pointer.
            fixed (Rgba32* destination = pixels)
            {
                if (!source.ReadPixels(target, (IntPtr)destination, target.RowBytes,
                    0, 0))
                {
                    throw new InvalidOperationException(
                        "The watermark bitmap could not be read back.");
                }
            }
        }
        return new WatermarkStamp(pixels, target.Width, target.Height);
    }

    /// <summary>
    /// A family that cannot draw every character of the text — CJK, Latin
    /// script, Arabic or another script — is swapped for the system's match,
    /// because SKTextBlob substitutes a .notdef box for a missing glyph rather
    /// than falling back on its own.
    /// </summary>
    internal static SKTypeface ResolveTypeface(string family, bool bold, bool italic, string text)
    {
        // Bold and italic map only to these two weights and slants, and the width is always
        // normal.
        var style = new SKFontStyle(
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        var manager = SKFontManager.Default;
        // A blank family, or one the system cannot match, falls back to the default typeface's
        // family in the same style, and then to the default typeface itself.
        var typeface = string.IsNullOrWhiteSpace(family)
            ? null : manager.MatchFamily(family, style);
        if (typeface is null)
        {
            typeface = manager.MatchFamily(SKTypeface.Default.FamilyName, style)
                ?? SKTypeface.Default;
        }
        // Line breaks are removed before the coverage test so that control characters cannot fail
        // it.
        string drawn = DrawnCharacters(text);
        if (typeface.ContainsGlyphs(drawn))
            return typeface;
        // Only the first non-whitespace rune with no glyph is tried. The fallback is taken only if
        // it covers all drawn text, and otherwise the original typeface is returned.
        foreach (var rune in drawn.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || typeface.GetGlyph(rune.Value) != 0)
                continue;
            var fallback = manager.MatchCharacter(
                typeface.FamilyName, style, null, rune.Value);
            if (fallback is not null && fallback.ContainsGlyphs(drawn))
            {
                // Ownership passes to the caller either way: the replaced typeface is disposed
                // here, and the returned one is disposed by the caller.
                typeface.Dispose();
                return fallback;
            }
            fallback?.Dispose();
            break;
        }
        return typeface;
    }

    internal static string DrawnCharacters(string text)
        => text.Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// Unparsable or empty colour strings yield the given fallback instead of throwing.
    /// </summary>
    internal static SKColor ParseColor(string text, SKColor fallback)
        => SKColor.TryParse(text, out var color) ? color : fallback;

    private static WatermarkStamp RenderImage(
        WatermarkSettings s, float sizeOutput, float scale)
    {
        // Both failures report ImageUnreadable, with the file name, or an empty string when there
        // is no path, as the message argument.
        if (s.ImagePath is null)
            throw new WatermarkException(WatermarkFailureKind.ImageUnreadable,
                "The watermark image has no path.",
                [string.Empty]);
        string name = Path.GetFileName(s.ImagePath);
        using var codec = SKCodec.Create(s.ImagePath)
            ?? throw new WatermarkException(WatermarkFailureKind.ImageUnreadable,
                $"{name} could not be decoded as an image.", [name]);
        // The product is taken in long so that large header dimensions cannot overflow. Zero-area
        // images are refused along with images over the 32 megapixel cap.
        long logoPixels = (long)codec.Info.Width * codec.Info.Height;
        if (logoPixels <= 0 || logoPixels > MaxLogoPixels)
            throw new WatermarkException(WatermarkFailureKind.LogoTooLarge,
                $"{name} is {codec.Info.Width}×{codec.Info.Height} pixels; the limit for a watermark image is {MaxLogoPixels / 1024 / 1024} megapixels.",
                [
                    name,
                    codec.Info.Width.ToString(),
                    codec.Info.Height.ToString(),
                    (MaxLogoPixels / 1024 / 1024).ToString(),
                ]);
        using var decoded = SKBitmap.Decode(codec)
            ?? throw new WatermarkException(WatermarkFailureKind.ImageUnreadable,
                $"{name} could not be decoded as an image.", [name]);
        // Width follows the size setting and height keeps the aspect ratio: a 400×200 logo at
        // sizeOutput 100 and scale 2 draws 200×100.
        float sizePixels = sizeOutput * scale;
        float heightPixels = sizePixels * decoded.Height / decoded.Width;
        var (w, h) = BitmapSize(sizePixels, heightPixels, s.RotationDegrees, scale);
        using var image = SKImage.FromBitmap(decoded);
        var surface = new SKBitmap(new SKImageInfo(
            w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(surface);
            // Medium filtering smooths the logo as it is scaled and rotated into the destination
            // rectangle.
            using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.Medium };
            canvas.Clear(SKColors.Transparent);
            // As in the text path, the canvas rotates about the bitmap centre. The destination
            // rectangle is centred on that origin, so the image stays centred at any angle.
            canvas.Translate(w / 2f, h / 2f);
            canvas.RotateDegrees((float)s.RotationDegrees);
            var destination = new SKRect(
                -sizePixels / 2f, -heightPixels / 2f,
                sizePixels / 2f, heightPixels / 2f);
            canvas.DrawImage(image, destination, paint);
            return ToStamp(surface);
        }
        finally { surface.Dispose(); }
    }
}
