namespace SytaRio.Core.Models;

public enum AiMode
{
    Fast,
    Quality,
    Standard,
    Balanced,
    ReplaceAllMetadata,
}
