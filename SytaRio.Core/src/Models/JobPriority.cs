/*
 * Job priorities; Background aliases BACKGROUND, and UI_CRITICAL is zero, the default.
 */
namespace SytaRio.Core.Models;

public enum JobPriority
{
    UI_CRITICAL,
    MetadataFull,
    ThumbnailPriority,
    BACKGROUND,
    Background = BACKGROUND,
}
