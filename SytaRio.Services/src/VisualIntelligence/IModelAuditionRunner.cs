/*
 * Runs one upscale model profile over a single patch of an RGB24 raster and returns that patch's
 * metrics.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

public interface IModelAuditionRunner
{
    PatchMetrics RunPatch(UpscaleModelProfile profile, RasterImage<Rgb24> source, PatchRegion patch);
}
