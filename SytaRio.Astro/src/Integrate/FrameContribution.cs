using SytaRio.Astro.Imaging;
using SytaRio.Astro.Weights;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Integrate {
    /// <summary>
    /// One processed frame ready to be stacked. The image itself is not held here: the combiner streams
    /// it back from its working file a row at a time, so a contribution describes the frame rather than
    /// containing it — which is what lets a campaign larger than memory still stack.
    /// </summary>
    public sealed record FrameContribution(
        string Key,
        AstroTransform Transform,
        FrameNormalization Normalization,
        float Background,
        double Weight,
        WeightMap? LocalWeights = null,
        FrameMask? Excluded = null);
}
