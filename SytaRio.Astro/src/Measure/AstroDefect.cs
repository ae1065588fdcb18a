/*
 * Immutable value describing one detected defect: position, kind, area, peak and sharpness.
 */
using SytaRio.Core.Models;

namespace SytaRio.Astro.Measure;

public sealed record AstroDefect(double X, double Y, AstroDefectKind Kind, int Area, float Peak, double Sharpness);
