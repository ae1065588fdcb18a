namespace SytaRio.Core.Models;

public enum WatermarkPhase
{
    Processing,
    Stamping,
    Finalizing,
}
