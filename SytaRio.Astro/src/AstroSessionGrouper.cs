using System.Globalization;
using System.Text;
using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// Pure-compute session grouping for astro frames.
/// </summary>
/// <remarks><para>
/// <b>The key is built from values, not from display text</b> — enum members by
/// <see cref="Enum.ToString()"/>, strings folded to upper case with whitespace removed,
/// numbers rounded and printed culture-invariantly, and each <c>field=value</c> pair
/// joined with a <c>|</c>. <c>"Light 180 s"</c> and <c>"light180s"</c> are two ways of
/// rendering what is one key; insensitivity to cosmetic changes is what distinguishes
/// a key from a label.
/// </para><para>
/// <b>Angles stay out of the key.</b> Pointing and rotation are not part of it; the
/// session is decided on the exposure metadata alone.
/// </para><para>
/// A field that is missing on a frame contributes a literal <c>-</c>, and two frames
/// missing the same fields are still equal there.
/// </para></remarks>
public static class AstroSessionGrouper
{
    private const string Absent = "-";

    /// <summary>Separates the <c>field=value</c> pairs of a key.</summary>
    private const char KeyFieldSeparator = '|';

    /// <summary>
    /// Splits <paramref name="frames"/> into groups, ordered by key.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Within matching frames the time gap splits sessions: two frames of
    /// identical metadata arriving months apart are two sessions, not one.
    /// </para>
    /// <para>
    /// Frames that cannot be ordered in time — no <c>Observed</c> —
    /// are grouped together at the end with a null <c>Started</c> rather than
    /// scattered into groups of their own or dropped.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<AstroFrameGroup> Group(
        IReadOnlyList<AstroFrameDescriptor> frames,
        AstroGroupingOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        options ??= AstroGroupingOptions.Default;

        var result = new List<AstroFrameGroup>();
        // Ordinal comparison for both equality and order keeps the keys and their sequence the
        // same under any culture.
        foreach (var structural in frames
                     .GroupBy(ComputeKey, StringComparer.Ordinal)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();

            // Within a structural group the time gap applies: images of
            // identical metadata separated by more than the session gap are
            // distinct sessions; images without a timestamp cannot be ordered
            // in time and are kept together at the end of the group (never
            // lost).
            result.AddRange(SplitByTimeGap(structural.Key, structural.ToList(), options.SessionGap));
        }
        return result;
    }

    /// <summary>
    /// The grouping key for one frame. Deterministic in the descriptor alone and
    /// free of any file access.
    /// </summary>
    public static string ComputeKey(AstroFrameDescriptor frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var key = new StringBuilder(160);
        // Enum member names enter the key, so renaming a member changes every key.
        Append(key, "type", frame.FrameType.Type.ToString());
        Append(key, "obj", Text(frame.Object));
        Append(key, "flt", Text(frame.Filter));
        Append(key, "ins", Text(frame.Instrument));
        Append(key, "tel", Text(frame.Telescope));
        Append(key, "fl", Number(frame.FocalLengthMm, decimals: 0));
        Append(key, "bin", Text(frame.Binning));
        Append(key, "gain", Number(frame.Gain, decimals: 0));
        Append(key, "exp", Exposure(frame.ExposureSeconds));
        // A size known in only one dimension keys as -.
        Append(key, "dim", frame.Width > 0 && frame.Height > 0 ? string.Create(CultureInfo.InvariantCulture, $"{frame.Width}x{frame.Height}") : Absent);
        return key.ToString();
    }

    /// <summary>
    /// Within a group of structurally identical frames, splits the dated ones into
    /// sessions wherever consecutive frames are more than the session gap apart.
    /// </summary>
    private static IEnumerable<AstroFrameGroup> SplitByTimeGap(string key, List<AstroFrameDescriptor> frames, TimeSpan sessionGap)
    {
        var undated = frames.Where(f => f.Observed is null).ToList();
        // Sorting and the gap subtraction use ticks and ignore DateTimeKind, so every Observed
        // must already be UTC. OrderBy is stable, so equal timestamps keep their input order.
        var dated = frames.Where(f => f.Observed is not null).OrderBy(f => f.Observed!.Value).ToList();

        if (dated.Count > 0)
        {
            var runs = new List<List<AstroFrameDescriptor>> { new() { dated[0] } };
            for (var i = 1; i < dated.Count; i++)
            {
                // The test is strictly greater, so with the default four hours, frames at 22:00
                // and 02:00 are one session and 02:01 starts another. Only consecutive frames are
                // compared, so frames taken every hour all night form one session however long it
                // runs.
                if (dated[i].Observed!.Value - dated[i - 1].Observed!.Value > sessionGap)
                    runs.Add([]);
                runs[^1].Add(dated[i]);
            }

            // Only ever more than one run when the gap split something.
            var heuristic = runs.Count > 1;
            foreach (var run in runs)
                yield return Build(key, run, heuristic);
        }

        if (undated.Count > 0)
            yield return Build(key, undated, heuristic: false);
    }

    private static AstroFrameGroup Build(string key, List<AstroFrameDescriptor> frames, bool heuristic) =>
        new(
            SessionKey: $"{key}|from={SegmentStart(frames)}",
            GroupingSource: heuristic ? AstroSessionGroupingSource.Heuristic : AstroSessionGroupingSource.Deterministic,
            Frames: frames);

    /// <summary>
    /// The earliest timestamp of a segment, which names it in the session key;
    /// <c>-</c> where no frame of it is dated.
    /// </summary>
    private static string SegmentStart(List<AstroFrameDescriptor> frames)
    {
        var start = frames.Select(f => f.Observed).Where(t => t is not null).Min();
        return start is not null
            ? start.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
            : Absent;
    }

    private static void Append(StringBuilder builder, string field, string value)
    {
        if (builder.Length > 0)
            builder.Append(KeyFieldSeparator);
        builder.Append(field).Append('=').Append(value);
    }

    private static string Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Absent : Normalised(value);

    /// <summary>
    /// Math.Round takes midpoints to even, so a gain of 100.5 keys as 100 and 101.5 as 102.
    /// </summary>
    private static string Number(double? value, int decimals) =>
        value is double v && !double.IsNaN(v)
            ? Math.Round(v, decimals).ToString("0.####", CultureInfo.InvariantCulture)
            : Absent;

    /// <summary>
    /// An exposure is rounded to three significant figures rather than to any fixed
    /// number of decimals, so that header values of one sequence that differ only in
    /// trailing precision ("120", "120.0", "120.04", "119.98") come out as one key,
    /// while short exposures such as <c>0.050</c> and <c>0.051</c> stay apart.
    /// </summary>
    private static string Exposure(double? seconds)
    {
        // Also rejects zero, negatives and NaN, since every comparison with NaN is false.
        if (seconds is not double v || !(v > 0))
            return Absent;

        // Worked example: 120.04 gives log10 of 2.08 and floor 2, so 2 - 2 = 0 decimals and the
        // key is 120. An exposure of 0.051 gives floor -2 and 4 decimals. The clamp keeps within
        // Math.Round's 0..15 digits, so from 1000 s up rounding is to whole seconds: 1800 and 1801
        // stay apart.
        var decimals = 2 - (int)Math.Floor(Math.Log10(v)); // three significant figures, clamped to 0..15 decimals
        return Math.Round(v, Math.Clamp(decimals, 0, 15))
            .ToString("0.###############", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Upper-cases <paramref name="value"/> invariantly and drops all whitespace;
    /// <c>-</c> where nothing is left.
    /// </summary>
    private static string Normalised(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch)) continue;
            // Invariant upper-casing keeps keys the same whatever culture the process runs under.
            sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.Length == 0 ? Absent : sb.ToString();
    }

}
