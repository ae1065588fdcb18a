using SytaRio.Astro.Measure;

namespace SytaRio.Astro.Register;

/// <summary>
///     Grouping support for mixed-field stacks: find the largest subset of frames that all
///     agree on one base field.
/// </summary>
public static class FieldGrouper
{
    /// <summary>
    /// This serves as both the minimum group size and the minimum star count per frame; frames with
    /// fewer stars are never matched.
    /// </summary>
    public const int MinimumFieldFrames = 3;

    /// <summary>
    ///     Tries each frame as the reference and keeps the best consensus: the largest group of
    ///     other frames whose <see cref="TransformEstimator.Refine"/> fit succeeds against it
    ///     (itself included). Returns the winning group's input indices, or empty when no
    ///     reference frame reaches <see cref="MinimumFieldFrames"/> agreeing frames.
    ///     Deterministic: ties resolve by lowest reference index, groups stay index-ascending.
    /// </summary>
    public static IReadOnlyList<int> LargestAgreeingGroup(
        IReadOnlyList<IReadOnlyList<DetectedStar>> frames,
        TriangleMatchOptions? matchOptions = null,
        TransformFitOptions? fitOptions = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count < MinimumFieldFrames)
            return [];

        var best = Array.Empty<int>();
        // Cost is quadratic, because every usable pair is matched once per reference, in both
        // directions.
        for (var reference = 0; reference < frames.Count; reference++)
        {
            ct.ThrowIfCancellationRequested();
            // A frame with too few stars can neither lead a group nor join one.
            if (frames[reference].Count < MinimumFieldFrames)
                continue;

            var group = new List<int> { reference };
            for (var other = 0; other < frames.Count; other++)
            {
                if (other == reference || frames[other].Count < MinimumFieldFrames)
                    continue;
                // This maps other onto reference. Only the refined fit's success decides
                // membership.
                var matches = TriangleMatcher.Match(frames[other], frames[reference], matchOptions, ct);
                var fit = TransformEstimator.Fit(frames[other], frames[reference], matches, fitOptions, ct);
                fit = TransformEstimator.Refine(frames[other], frames[reference], fit, matchOptions, fitOptions, ct);
                if (fit.Succeeded)
                    group.Add(other);
            }

            // Strictly greater, so an equal-sized later group never replaces an earlier one and
            // ties go to the lowest reference.
            if (group.Count > best.Length)
                best = group.Order().ToArray();
            // A group holding every frame cannot be beaten, so the search stops early.
            if (best.Length == frames.Count)
                break;
        }

        return best.Length >= MinimumFieldFrames ? best : [];
    }

}
