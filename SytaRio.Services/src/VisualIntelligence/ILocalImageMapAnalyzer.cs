/*
 * Builds local analysis maps from an RGB24 raster; options is optional and defaults to null.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

public interface ILocalImageMapAnalyzer
{
    LocalImageAnalysisMaps Analyze(RasterImage<Rgb24> source, LocalMapOptions? options = null);
}
