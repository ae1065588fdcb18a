/*
 * Looks up a style prompt either by style id string or by AttributionPromptStyle; either overload
 * may return null.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IStyleService
{
    Task<string?> GetStylePromptAsync(
        string styleId,
        CancellationToken ct = default);

    Task<string?> GetStylePromptAsync(
        AttributionPromptStyle style,
        CancellationToken ct = default);
}
