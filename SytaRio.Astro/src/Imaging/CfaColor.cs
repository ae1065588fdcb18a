namespace SytaRio.Astro.Imaging;

/// <summary>The colour a single photosite actually registers.</summary>
public enum CfaColor
{
    /// <summary>
    /// A Bayer cell holds two green photosites for each red and blue one.
    /// </summary>
    Red,
    Green,
    Blue,
}
