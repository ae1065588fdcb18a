namespace SytaRio.Services.VisualIntelligence;

/// <summary>Creates the right backend implementation for the requested mode and clamped size.</summary>
internal static class UpscaleCanvasFactory
{
    /// <summary>
    /// The same width and height go to both backends, so the Int32 pixel check in the base
    /// constructor applies to either one.
    /// </summary>
    public static IUpscaleCanvas Create(bool useDisk, int width, int height)
        => useDisk
            ? new DiskBackedUpscaleCanvas(width, height)
            : new InMemoryUpscaleCanvas(width, height);
}
