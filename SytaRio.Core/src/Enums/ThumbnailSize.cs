namespace SytaRio.Core.Enums;

/// <summary>
/// Available thumbnail sizes.
/// </summary>
public enum ThumbnailSize
{
    /// <summary>
    /// Small thumbnail size (150x150).
    /// </summary>
    Small = 150,

    /// <summary>
    /// Medium thumbnail size (300x300).
    /// </summary>
    Medium = 300,

    /// <summary>
    /// Large thumbnail size (600x600).
    /// </summary>
    Large = 600
}
