/*
 * Finds pairs of light-frame sessions from the same rig whose frame sizes either match or have
 * width and height swapped. Each session is stood in for by its first frame with positive
 * dimensions, and every unordered pair is compared once. Rig equality means trimmed,
 * case-insensitive instrument, telescope and binning, plus focal lengths within 1 mm.
 */
using SytaRio.Core.Models;

namespace SytaRio.Astro;

public static class AstroFieldCandidates
{
    public static IReadOnlyList<AstroFieldCandidate> Find(
        IReadOnlyList<AstroFrameGroup> sessions,
        bool turnedOnly = true)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        List<AstroFieldCandidate> candidates = [];

        for (int i = 0; i < sessions.Count; i++)
        {
            if (Representative(sessions[i]) is not { } left)
                continue;

            // Starting at i + 1 visits each unordered pair once, so First is always less than
            // Second.
            for (int j = i + 1; j < sessions.Count; j++)
            {
                if (Representative(sessions[j]) is not { } right
                    || !SameRig(left, right))
                    continue;

                // Square frames never count as swapped: 6000x4000 against 4000x6000 is swapped,
                // but 4000x4000 against itself is only same.
                bool sideswap =
                    left.Width == right.Height &&
                    left.Height == right.Width &&
                    left.Width != left.Height;

                bool same =
                    left.Width == right.Width &&
                    left.Height == right.Height;

                if (!sideswap && !same)
                    continue;

                // With the default turnedOnly, same-size pairs are dropped and only swapped pairs
                // are returned.
                if (turnedOnly && !sideswap)
                    continue;

                candidates.Add(new AstroFieldCandidate(i, j, sideswap));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Null for non-light sessions or sessions with no frame of positive width and height, which
    /// makes Find skip them.
    /// </summary>
    private static AstroFrameDescriptor? Representative(
        AstroFrameGroup session)
    {
        if (session.FrameType != AstroFrameType.Light)
            return null;

        foreach (AstroFrameDescriptor frame in session.Frames)
        {
            if (frame.Width is > 0 && frame.Height is > 0)
                return frame;
        }

        return null;
    }

    private static bool SameRig(
        AstroFrameDescriptor left,
        AstroFrameDescriptor right)
    {
        if (!Same(left.Instrument, right.Instrument)
            || !Same(left.Telescope, right.Telescope)
            || !Same(left.Binning, right.Binning))
            return false;

        // A focal length on one side only means a different rig, while both missing passes.
        if (left.FocalLengthMm.HasValue != right.FocalLengthMm.HasValue)
            return false;

        // When both are set, 500.4 against 501.2 differs by 0.8 and matches.
        return left.FocalLengthMm is not { } a
            || right.FocalLengthMm is not { } b
            || Math.Abs(a - b) <= 1d;
    }

    /// <summary>
    /// Null and whitespace-only values both become empty, so they compare equal.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(
            left?.Trim() ?? string.Empty,
            right?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
}
