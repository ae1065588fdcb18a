namespace SytaRio.Services.VisualIntelligence;

public interface IUpscaleAvailabilityService
{
    bool UpscaleAvailable { get; }
}
