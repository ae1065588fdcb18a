namespace SytaRio.Core.Models;

/// <summary>The kind of exposure an astro frame is: a light, or one of the calibration frames.</summary>
public enum AstroFrameType
{
    Unknown,
    Light,
    Dark,
    Flat,
    Bias,
    DarkFlat,
}
