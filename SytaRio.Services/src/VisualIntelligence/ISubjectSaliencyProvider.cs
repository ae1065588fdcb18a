/*
 * Asynchronously builds a float-array subject mask from an RGB24 raster for the requested map
 * width and height.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

public interface ISubjectSaliencyProvider
{
    Task<float[]> BuildMaskAsync(
        RasterImage<Rgb24> source,
        int mapWidth,
        int mapHeight,
        CancellationToken ct = default);
}
