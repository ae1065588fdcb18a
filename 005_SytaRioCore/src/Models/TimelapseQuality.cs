namespace SytaRio.Core.Models;

public enum TimelapseQuality
{
    High,
    Normal,
    Balanced,
}
