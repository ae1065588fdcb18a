/*
 * Accumulates statistics for one gallery load: pass counts, total and longest durations of measure
 * and arrange, the window and anchor of the slowest measure, and the lowest and highest prepared
 * item indices. Callers feed it through the Record methods and set Cleared and ThumbnailCandidates
 * directly.
 */
using System;
using Avalonia;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>Per-load timing breakdown for gallery layout and thumbnail work.</summary>
internal sealed class GalleryLayoutTiming
{
    public int MeasurePasses { get; private set; }
    public double MeasureMs { get; private set; }
    public double LongestMeasureMs { get; private set; }
    public Rect LongestMeasureWindow { get; private set; }
    public int LongestMeasureAnchor { get; private set; } = -1;

    public int ArrangePasses { get; private set; }
    public double ArrangeMs { get; private set; }
    public double LongestArrangeMs { get; private set; }

    public int Prepared { get; private set; }
    public int? FirstPreparedIndex { get; private set; }
    public int? LastPreparedIndex { get; private set; }
    public int Cleared { get; set; }
    public int? ThumbnailCandidates { get; set; }

    public void RecordMeasure(double elapsedMs, Rect window, int anchor)
    {
        this.MeasurePasses++;
        this.MeasureMs += elapsedMs;
        // The first pass always becomes the longest, even at zero milliseconds, so the window and
        // anchor leave their defaults as soon as one measure has run.
        if (this.MeasurePasses == 1 || elapsedMs > this.LongestMeasureMs)
        {
            this.LongestMeasureMs = elapsedMs;
            this.LongestMeasureWindow = window;
            this.LongestMeasureAnchor = anchor;
        }
    }

    public void RecordArrange(double elapsedMs)
    {
        this.ArrangePasses++;
        this.ArrangeMs += elapsedMs;
        this.LongestArrangeMs = Math.Max(this.LongestArrangeMs, elapsedMs);
    }

    public void RecordPrepared(int index)
    {
        this.Prepared++;
        // The first call seeds both bounds with its index; later calls only widen them.
        this.FirstPreparedIndex = Math.Min(this.FirstPreparedIndex ?? index, index);
        this.LastPreparedIndex = Math.Max(this.LastPreparedIndex ?? index, index);
    }
}
