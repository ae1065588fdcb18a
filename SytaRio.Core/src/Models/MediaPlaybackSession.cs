/*
 * Immutable description of one playable media stream, with an optional compatibility warning.
 */
namespace SytaRio.Core.Models;

public sealed record MediaPlaybackSession(
    string PlaybackToken,
    string FileName,
    string Extension,
    string MimeType,
    Uri StreamUri,
    string? CompatibilityWarning);
