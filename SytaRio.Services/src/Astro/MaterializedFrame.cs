using SytaRio.Astro.Measure;

namespace SytaRio.Services.Astro;

/// <summary>
/// The dimensions of a frame together with the trails found in it.
/// </summary>
/// <param name="Width">Pixel width.</param>
/// <param name="Height">Pixel height.</param>
/// <param name="Trails">The trail survey of the frame.</param>
public sealed record MaterializedFrame(int Width, int Height, TrailSurvey Trails);
