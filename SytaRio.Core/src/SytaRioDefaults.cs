namespace SytaRio.Core;

/// <summary>Defaults shared by the models and the dialogs that fill them.</summary>
public static class SytaRioDefaults
{
    /// <summary>Frame rate a time-lapse is encoded at unless another is chosen (the dialog preselects 25).</summary>
    public const int DefaultTimelapseFrameRate = 25;
}
