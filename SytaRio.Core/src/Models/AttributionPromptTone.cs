/*
 * Prompt tones; Commercial is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum AttributionPromptTone
{
    Commercial,
    Emotional,
}
