namespace SytaRio.Astro.Measure;

/// <summary>
/// One star the detector found, in the observed frame's own coordinates, with
/// its flux and the shape facts the consumers filter on.
/// </summary>
/// <param name="X">Centroid X in pixels.</param>
/// <param name="Y">Centroid Y in pixels.</param>
/// <param name="Flux">Background-subtracted sum over the structure.</param>
/// <param name="Peak">Value at the structure's brightest sample.</param>
/// <param name="Area">Structure size in pixels.</param>
/// <param name="Saturated">True when any sample reached the frame's saturation level.</param>
public sealed record DetectedStar(
    double X, double Y, double Flux, double Peak, int Area, bool Saturated);
