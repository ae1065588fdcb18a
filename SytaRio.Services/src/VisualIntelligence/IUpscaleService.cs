using SytaRio.AI.Abstractions;

namespace SytaRio.Services.VisualIntelligence;

public interface IUpscaleService
{
    /// <summary>
    /// Writes the enlarged image to destinationPath, reporting progress and stopping when
    /// cancellationToken is cancelled.
    /// </summary>
    Task<UpscaleResult> UpscaleAsync(string sourcePath, string destinationPath, bool preferDisk, IProgress<UpscaleProgress> progress, CancellationToken cancellationToken, UpscaleMode pipelineMode = UpscaleMode.Auto, bool legacyNeuralOnly = false, UpscaleSettings? settings = null);

    /// <summary>
    /// Checks whether hardware acceleration works on the requested device.
    /// </summary>
    Task<UpscaleAccelerationTestResult> TestAccelerationAsync(OnnxDeviceRequest deviceRequest, CancellationToken ct = default);
}
