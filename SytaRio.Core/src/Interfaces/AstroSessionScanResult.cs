using System.Collections.Generic;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Counters and results of one astro-session scan pass.
/// </summary>
public sealed record AstroSessionScanResult
{
    /// <summary>Every file put in front of this scan.</summary>
    public int FramesExamined { get; init; }

    /// <summary>Frames that could not be read at all.</summary>
    public int FramesUnreadable { get; init; }

    /// <summary>Sessions written this pass.</summary>
    public int SessionsWritten { get; init; }

    /// <summary>Frames whose type could not be determined.</summary>
    public int FramesOfUnknownType { get; init; }

    /// <summary>The sessions themselves.</summary>
    public IReadOnlyList<AstroSessionRecord> Sessions { get; init; } = [];

    /// <summary>Pairs of sessions reported as covering the same field.</summary>
    public IReadOnlyList<AstroFieldReport> SameField { get; init; } = [];

    /// <summary>Frames counted but not assigned to any session.</summary>
    public int FramesForgotten { get; init; }
}

/// <summary>
/// Two sessions reported as covering the same field, with the measured alignment figures.
/// </summary>
public sealed record AstroFieldReport(
    string FirstKey,
    string SecondKey,
    int AgreeingStars,
    double ResidualPixels,
    double RotationDegrees,
    double OverlapFraction);
