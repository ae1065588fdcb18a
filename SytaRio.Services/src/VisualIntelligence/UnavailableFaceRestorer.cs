/*
 * Disables face restoration: every model reports unavailable, and RestoreAsync completes at once
 * with null rather than a restored crop.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

public sealed class UnavailableFaceRestorer : IFaceRestorer
{
    public bool IsAvailable(FaceRestoreModel model) => false;
    public Task<RasterImage<Rgb24>?> RestoreAsync(RasterImage<Rgb24> faceCrop, FaceRestoreModel model, double fidelity, CancellationToken ct = default) => Task.FromResult<RasterImage<Rgb24>?>(null);
}
