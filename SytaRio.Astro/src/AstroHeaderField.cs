namespace SytaRio.Astro;

/// <summary>The canonical exposure and WCS fields the Details view shows for any frame.</summary>
public enum AstroHeaderField
{
    Exposure,
    DateObs,
    Gain,
    Offset,
    SensorTemperature,
    BinningX,
    BinningY,
    Filter,
    Telescope,
    FocalLength,
    Instrument,
    Object,
    RightAscension,
    Declination,
    PixelSizeX,
    PixelSizeY,
    FrameType,
    BayerPattern,
    /// <summary>
    /// These two differ by a fixed offset, MJD = JD - 2400000.5, so both describe the same instant.
    /// </summary>
    ModifiedJulianDate,
    JulianDate,
}

/// <summary>How right ascension and declination are shown and entered.</summary>
public enum AstroAngleUnit
{
    SexagesimalHours,
    SexagesimalDegrees,
    DecimalDegrees,
}

public enum AstroJoinRefusal
{
    None,
    Empty,
    FrameType,
    Instrument,
    Sensitivity,
    FrameSize,
    Numbering,
}
