namespace SytaRio.Services.Astro;

/// <summary>The phases of an integration run, in the order they happen.</summary>
public enum AstroIntegrationStage
{
    Decoding,
    Combining,
    Tightening,
    Writing,
}
