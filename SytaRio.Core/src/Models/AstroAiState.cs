namespace SytaRio.Core.Models;

/// <summary>The state of the astro AI assessment behind an <see cref="AstroAiStatus"/>.</summary>
public enum AstroAiState
{
    NotInstalled,
    Disabled,
    Failed,
    /// <summary>The model is installed and can be called.</summary>
    Ready,
    /// <summary>The model's verdict was applied.</summary>
    Used,

    Callable = Ready,
}
