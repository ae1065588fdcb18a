using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Resolves a persisted AI mode into the effective processing and context intent.
/// Preset risk own description/keywords/category; contributor requirements own title.
/// </summary>
public interface IAiModeResolver
{
    /// <summary>
    /// Maps a stored mode to its effective intent; preset risk decides description, keywords and
    /// category, not title.
    /// </summary>
    AiModeResolution Resolve(AiMode mode);
    AiModeResolution Resolve(AttributionPromptSettings settings);
}
