namespace SytaRio.Core.Models;

/// <summary>
/// The session's noise baseline: robust median background level and spread.
/// </summary>
public sealed record AstroSessionNoise(double Median, double Sigma);
