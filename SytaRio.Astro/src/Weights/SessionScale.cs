using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRio.Astro.Weights;

/// <summary>
/// The scale a session's model confidences are read against: where the bulk of a
/// session's confidences lie and how widely they spread, estimated from the session's
/// own frames as their median and their median absolute deviation.
///
/// The distance of a confidence below the session's location, in session spreads, says
/// how atypical the reading finds a frame within its session. A confidence within
/// <see cref="Deadband"/> spreads below the location, or anywhere above it, counts as
/// typical.
/// </summary>
public sealed class SessionScale
{
    /// <summary>
    /// How many of the session's confidence spreads a confidence may sit below the
    /// session's location before the reading counts as unusual.
    /// </summary>
    public const double Deadband = 1.0;

    /// <summary>
    /// How many spreads below the session's location a confidence reads as wholly
    /// atypical.
    /// </summary>
    public const double Depth = 4.0;

    /// <summary>The floor on a spread, kept where a session's confidences bunch exactly.</summary>
    public const double MinimumSpread = 0.0001;

    /// <summary>A session in which the model has read nothing: every confidence counts as typical.</summary>
    public static SessionScale Neutral { get; } = new(1.0, 1.0, MinimumSpread, MinimumSpread, 0);

    /// <summary>A scale estimated from the confidences of a session's frames.</summary>
    /// <param name="frames">One confidence per scorable frame; non-finite entries are tolerated and ignored.</param>
    /// <param name="cells">
    /// Cell confidences, read on a scale of their own; non-finite entries are ignored.
    /// Empty or null leaves the cell scale equal to the frame scale.
    /// </param>
    public static SessionScale From(IReadOnlyList<double> frames, IReadOnlyList<float>? cells = null)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Non-finite confidences are dropped before the median, so they neither count nor shift
        // it.
        List<double> values = frames.Where(double.IsFinite).ToList();
        if (values.Count == 0)
        {
            // With no finite confidence the neutral scale has Count 0, and Relative then returns 1
            // for everything.
            return Neutral;
        }

        double median = MedianOf(values);
        // If all confidences are equal the MAD is 0, and the floor of 0.0001 keeps the later
        // division finite.
        double spread = Math.Max(Mad(values, median), MinimumSpread);
        double cellMedian = median;
        double cellSpread = spread;
        if (cells is { Count: > 0 })
        {
            // If no cell confidence is finite the cell scale stays equal to the frame scale.
            List<double> cell = cells.Where(float.IsFinite).Select(v => (double)v).ToList();
            if (cell.Count > 0)
            {
                cellMedian = MedianOf(cell);
                cellSpread = Math.Max(Mad(cell, cellMedian), MinimumSpread);
            }
        }

        return new SessionScale(median, cellMedian, spread, cellSpread, values.Count);
    }

    private SessionScale(double median, double cellMedian, double spread, double cellSpread, int count)
    {
        Median = median;
        CellMedian = cellMedian;
        Spread = spread;
        CellSpread = cellSpread;
        Count = count;
    }

    /// <summary>The location of the session's confidences: their median.</summary>
    public double Median { get; }

    /// <summary>The location of the session's cell confidences; equals <see cref="Median"/> when the session carried none.</summary>
    public double CellMedian { get; }

    /// <summary>
    /// The session's confidence spread: its median absolute deviation about the
    /// median, scaled to the standard deviation of a normal distribution (the 1.4826
    /// factor), floored at <see cref="MinimumSpread"/> so a session whose confidences
    /// bunch exactly does not divide by zero.
    /// </summary>
    public double Spread { get; }

    /// <summary>What <see cref="Spread"/> is for cell confidences.</summary>
    public double CellSpread { get; }

    /// <summary>How many confidences the estimate drew on; zero marks a neutral scale.</summary>
    public int Count { get; }

    /// <summary>
    /// How typical a confidence is of its session, in [0, 1]: 1 above the session
    /// median or within <see cref="Deadband"/> spreads below it, falling linearly to 0
    /// at <see cref="Depth"/> spreads below it.
    /// </summary>
    public double Relative(double confidence) => Against(confidence, Median, Spread);

    /// <summary>What <see cref="Relative"/> is for a cell confidence.</summary>
    public double RelativeCell(double confidence) => Against(confidence, CellMedian, CellSpread);

    private double Against(double confidence, double centre, double spread)
    {
        // A neutral scale and a non-finite confidence both keep full weight.
        if (Count == 0 || !double.IsFinite(confidence))
        {
            return 1.0;
        }

        // Only the poor tail counts as unusual: a confidence above the session's
        // location keeps full weight.
        double distance = (confidence - centre) / spread;
        if (distance >= -Deadband)
        {
            return 1.0;
        }

        // With median 0.8, spread 0.05 and confidence 0.65, distance is -3, giving 1 - (3 - 1)/(4
        // - 1) = 1/3; below -4 it clamps to 0.
        return Math.Clamp(1.0 - ((-distance - Deadband) / (Depth - Deadband)), 0.0, 1.0);
    }

    private static double MedianOf(List<double> values)
    {
        List<double> ordered = values.Order().ToList();
        // An even count averages the two middle values, so [1, 2, 3, 4] gives 2.5; callers pass
        // only non-empty lists.
        int middle = ordered.Count / 2;
        return ordered.Count % 2 == 0 ? 0.5 * (ordered[middle - 1] + ordered[middle]) : ordered[middle];
    }

    /// <summary>
    /// For [0.7, 0.8, 0.9] the median is 0.8, the deviations are [0.1, 0, 0.1] with median 0.1, and
    /// the spread is 0.14826.
    /// </summary>
    private static double Mad(List<double> values, double median) =>
        MedianOf(values.Select(v => Math.Abs(v - median)).ToList()) * 1.4826;
}
