/*
 * Bundles a skin mask and a protected-feature mask as OpenCV Mats, plus whether a face-parsing
 * model produced them; disposing the result releases both Mats, so its holder owns them.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

public sealed class FaceSkinMaskResult : IDisposable
{
    public required Mat SkinMask { get; init; }
    public required Mat ProtectedFeatureMask { get; init; }
    public bool UsedFaceParsingModel { get; init; }

    public void Dispose()
    {
        ProtectedFeatureMask.Dispose();
        SkinMask.Dispose();
    }
}
