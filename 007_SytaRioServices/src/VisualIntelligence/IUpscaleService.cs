using SytaRio.AI.Abstractions;

namespace SytaRio.Services.VisualIntelligence;

public interface IUpscaleService
{
    /// <summary>
    /// Writes the enlarged image to destinationPath, reporting progress and stopping when ct is
    /// cancelled.
    /// </summary>
    Task<UpscaleResult> UpscaleAsync(string sourcePath, string destinationPath, bool useDisk, IProgress<UpscaleProgress> progress, CancellationToken ct, UpscaleMode mode = UpscaleMode.Auto, bool legacyNeuralOnly = false, UpscaleSettings? settings = null);

    /// <summary>
    /// Checks whether hardware acceleration works on the requested device.
    /// </summary>
    Task<UpscaleAccelerationTestResult> TestAccelerationAsync(OnnxDeviceRequest deviceRequest, CancellationToken ct = default);
}
