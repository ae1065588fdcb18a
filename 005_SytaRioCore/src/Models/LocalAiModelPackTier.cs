namespace SytaRio.Core.Models;

public enum LocalAiModelPackTier
{
    Enthusiast,
    Pro,
    Standard,
    Basic,
    UltraBasic,
    Workstation,
}
