using System.Runtime.CompilerServices;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Probes once, on first use, whether OpenCvSharp's native runtime loads. A missing or broken
/// native library reports false instead of throwing.
/// </summary>
public sealed class OpenCvCapabilityService : IOpenCvCapabilityService
{
    private readonly Lazy<bool> _available;

    public OpenCvCapabilityService(ILogger<OpenCvCapabilityService> logger)
    {
        _available = new Lazy<bool>(() =>
        {
            try
            {
                string version = ProbeVersion();
                logger.LogInformation("OpenCV runtime available. Version={Version}", version);
                return true;
            }
            catch (Exception exception) when (exception is DllNotFoundException or TypeInitializationException or BadImageFormatException or EntryPointNotFoundException or FileNotFoundException or FileLoadException)
            {
                logger.LogWarning(exception, "OpenCV runtime is not available; OpenCV-based evaluation is skipped.");
                return false;
            }
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public bool OpenCvAvailable => _available.Value;

    // Kept out of line so the OpenCvSharp assembly is only touched when the probe runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ProbeVersion() => OpenCvSharp.Cv2.GetVersionString();
}
