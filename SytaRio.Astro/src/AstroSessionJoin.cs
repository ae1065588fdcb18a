using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// A session's numbering: the name prefix most of its members carry ahead of a trailing
/// number, the lowest and highest such number, and how many members carried it.
/// </summary>
/// <param name="Prefix">The name's non-numeric part; empty when no member was numbered.</param>
/// <param name="First">The lowest number under the prefix.</param>
/// <param name="Last">The highest number under the prefix.</param>
/// <param name="Counted">How many members carried a number under the prefix.</param>
public readonly record struct AstroFrameNumbering(string Prefix, long First, long Last, int Counted)
{
    /// <summary>Whether any member carried a number at all.</summary>
    public bool Known => Counted > 0;
}

/// <summary>
/// Whether two captured sessions describe the same kit, so that their frames may be
/// drawn as one session rather than as two sessions placed side by side.
///
/// Two sessions join when they share the frame kind, the camera, the telescope, the
/// binning, the focal length, the gain and the sensor's geometry, and when the numbering
/// of their frames runs on from one to the other.
///
/// <para>The judge works on the facts the grouper recorded. A camera, telescope,
/// binning, focal length or gain recorded on one side and absent on the other is a
/// reason to refuse; an unknown frame size constrains nothing.</para>
/// </summary>
public static class AstroSessionJoin
{
    /// <summary>The largest number of absent frames a reading forgives between two runs.</summary>
    public const int LargestNumberingGap = 10;

    /// <summary>Whether <paramref name="first"/> and <paramref name="second"/> may be drawn as one session.</summary>
    /// <returns>The reason they may not, or <see cref="AstroJoinRefusal.None"/>.</returns>
    public static AstroJoinRefusal CanJoin(AstroFrameGroup first, AstroFrameGroup second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // An empty session is refused here because Of reads Frames[0], which would throw on an
        // empty list.
        if (first.Frames.Count == 0 || second.Frames.Count == 0)
        {
            return AstroJoinRefusal.Empty;
        }

        // The kit facts come from each session's first frame only, so later frames' camera,
        // telescope or size are never compared.
        return Judge(Of(first), Numbering(first), Of(second), Numbering(second));
    }

    /// <summary>The same question, over stored sessions and the paths of their frames.</summary>
    public static AstroJoinRefusal CanJoin(
        AstroSessionRecord first,
        IEnumerable<string> firstPaths,
        AstroSessionRecord second,
        IEnumerable<string> secondPaths)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(firstPaths);
        ArgumentNullException.ThrowIfNull(secondPaths);
        return Judge(Of(first), Numbering(firstPaths), Of(second), Numbering(secondPaths));
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure is the refusal reported, so a pair
    /// differing in both kind and gain reports FrameType.
    /// </summary>
    private static AstroJoinRefusal Judge(Facts a, AstroFrameNumbering first, Facts b, AstroFrameNumbering second)
    {
        if (a.Type != b.Type)
        {
            return AstroJoinRefusal.FrameType;
        }

        // Strings are trimmed and compared ignoring case, with null read as empty, so null, "" and
        // "  " all match one another.
        if (!Same(a.Instrument, b.Instrument) || !Same(a.Telescope, b.Telescope)
            || !Same(a.Binning, b.Binning) || !SameLength(a.FocalLengthMm, b.FocalLengthMm))
        {
            return AstroJoinRefusal.Instrument;
        }

        // Gain is matched to within 1e-6; absent on both sides matches, absent on one side
        // refuses.
        if (!SameNumber(a.Gain, b.Gain))
        {
            return AstroJoinRefusal.Sensitivity;
        }

        if (!SameSensor(a, b))
        {
            return AstroJoinRefusal.FrameSize;
        }

        if (!RunsOn(first, second))
        {
            return AstroJoinRefusal.Numbering;
        }

        return AstroJoinRefusal.None;
    }

    private static Facts Of(AstroFrameGroup session)
    {
        // Non-empty is assured by CanJoin; only this frame speaks for the whole session.
        AstroFrameDescriptor first = session.Frames[0];
        return new Facts(session.FrameType, first.Instrument, first.Telescope, first.Binning,
            first.FocalLengthMm, first.Gain, first.Width, first.Height);
    }

    private static Facts Of(AstroSessionRecord session) =>
        new(session.FrameType, session.Instrument, session.Telescope, session.Binning,
            session.FocalLengthMm, session.Gain, session.Width, session.Height);

    /// <summary>A session's numbering, drawn from its members.</summary>
    public static AstroFrameNumbering Numbering(AstroFrameGroup session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return Numbering(session.Frames.Select(f => f.RelativePath));
    }

    /// <summary>The numbering among the names given.</summary>
    public static AstroFrameNumbering Numbering(IEnumerable<string> relativePaths)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        // prefix → (lowest, highest, names counted)
        Dictionary<string, (long First, long Last, int Counted)> runs =
            new(StringComparer.OrdinalIgnoreCase);
        // Prefixes differing only in case share one run, so "M31_" and "m31_" count together.
        foreach (string path in relativePaths)
        {
            // Names with no trailing number add nothing to any run.
            if (!TryRead(path, out string prefix, out long number))
            {
                continue;
            }

            if (runs.TryGetValue(prefix, out (long First, long Last, int Counted) found))
            {
                runs[prefix] = (Math.Min(found.First, number), Math.Max(found.Last, number), found.Counted + 1);
            }
            else
            {
                runs[prefix] = (number, number, 1);
            }
        }

        if (runs.Count == 0)
        {
            // The default has Counted 0, so Known is false and RunsOn accepts it against anything.
            return default;
        }

        // The prefix most names carry; ties resolved by prefix so the pick does not
        // depend on reading order.
        KeyValuePair<string, (long First, long Last, int Counted)> best = runs
            .OrderByDescending(p => p.Value.Counted)
            .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .First();
        // Only the dominant prefix survives; numbers under any other prefix are dropped.
        return new AstroFrameNumbering(best.Key, best.Value.First, best.Value.Last, best.Value.Counted);
    }

    /// <summary>Whether two runs share a prefix and overlap or stand within <see cref="LargestNumberingGap"/> of each other, or either carries no numbers.</summary>
    public static bool RunsOn(AstroFrameNumbering first, AstroFrameNumbering second)
    {
        // A side with no numbered names cannot contradict the other.
        if (!first.Known || !second.Known)
        {
            return true;
        }

        if (!string.Equals(first.Prefix, second.Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The overlap test is inclusive: 1..20 and 20..30 overlap.
        if (first.First <= second.Last && second.First <= first.Last)
        {
            return true;
        }

        // The gap counts the missing numbers between the runs: 1..20 then 31..40 gives 31 - 20 - 1
        // = 10 and joins, while 32..40 gives 11 and is refused.
        long gap = first.Last < second.First
            ? second.First - first.Last - 1
            : first.First - second.Last - 1;
        return gap <= LargestNumberingGap;
    }

    // A rotation swaps the axes; an unknown size constrains nothing.
    private static bool SameSensor(Facts a, Facts b)
    {
        // A zero or negative dimension on either side reads as unknown size.
        if (a.Width <= 0 || a.Height <= 0 || b.Width <= 0 || b.Height <= 0)
        {
            return true;
        }

        // For example, 6000×4000 matches 4000×6000.
        return (a.Width == b.Width && a.Height == b.Height)
               || (a.Width == b.Height && a.Height == b.Width);
    }

    /// <summary>A file name read as its non-numeric prefix and the number trailing it.</summary>
    private static bool TryRead(string relativePath, out string prefix, out long number)
    {
        prefix = string.Empty;
        number = 0;
        // The directory and the last extension are dropped: "a/Light_0042.fits" gives
        // "Light_0042".
        string stem = Path.GetFileNameWithoutExtension(relativePath);
        if (string.IsNullOrEmpty(stem))
        {
            return false;
        }

        int end = stem.Length;
        int start = end;
        // Only ASCII digits count; any other character ends the trailing number.
        while (start > 0 && char.IsAsciiDigit(stem[start - 1]))
        {
            start--;
        }

        // More than 12 digits is refused, which keeps every accepted number well within long.
        if (start == end || end - start > 12)
        {
            return false;
        }

        // NumberStyles.None admits no sign or whitespace; leading zeros are kept out of the value,
        // so "0042" reads 42.
        if (!long.TryParse(stem.AsSpan(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }

        // The prefix keeps its separators and case as written, e.g. "Light_"; an all-digit name
        // yields an empty prefix.
        prefix = stem.Substring(0, start);
        return true;
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both absent match; one absent refuses.
    /// </summary>
    private static bool SameNumber(double? a, double? b) => a.HasValue == b.HasValue && (!a.HasValue || Math.Abs(a.Value - b!.Value) < 1e-6);

    // Real telescopes are specified to the millimetre.
    private static bool SameLength(double? a, double? b) => a.HasValue == b.HasValue && (!a.HasValue || Math.Abs(a.Value - b!.Value) <= 1.0);

    private readonly record struct Facts(
        AstroFrameType Type,
        string? Instrument,
        string? Telescope,
        string? Binning,
        double? FocalLengthMm,
        double? Gain,
        int Width,
        int Height);
}
