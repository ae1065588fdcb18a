/*
 * Content categories for an image; Unknown is the first member, so it is the default value (0).
 */
namespace SytaRio.Services.VisualIntelligence;

public enum ImageContentKind
{
    Unknown,
    Photo,
    PortraitPhoto,
    AnimalPhoto,
    LandscapePhoto,
    MacroPhoto,
    NightPhoto,
    Illustration,
    DigitalArt,
    Anime,
    Painting,
    LineArt,
    Document,
    Screenshot,
    TextHeavyImage,
    GeneratedImage,
    Portrait,
    Logo,
    Icon,
    Pixel,
    Noisy
}
