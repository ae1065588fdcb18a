namespace SytaRio.Core.Interfaces;

public interface IVisualAnalysisAvailabilityService
{
    /// <summary>True when the image analysis package is installed and valid.</summary>
    bool VisualAnalysisAvailable { get; }
}
