namespace SytaRio.Core.Models;

/// <summary>What an astro AI assessor is given to look at.</summary>
public enum AstroAiInputScope
{
    RawRggb,
    FullFrame,
    GlobalObservation,
}
