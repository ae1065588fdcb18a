namespace SytaRio.Core.Interfaces;

public interface IUpscaleAvailabilityService
{
    /// <summary>True when the upscale package is installed and valid.</summary>
    bool UpscaleAvailable { get; }
}
