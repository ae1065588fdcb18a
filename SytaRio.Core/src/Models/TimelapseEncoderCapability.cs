/*
 * Reports whether timelapse encoding can run, with the encoder, deflicker support or a reason.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseEncoderCapability(
    bool Available,
    string? FfmpegPath,
    string? Encoder,
    bool DeflickerAvailable,
    string? Reason)
{
    /// <summary>
    /// Builds an unavailable result with no encoder and deflicker off, keeping any known path.
    /// </summary>
    public static TimelapseEncoderCapability Unavailable(string reason, string? ffmpegPath = null) =>
        new(false, ffmpegPath, null, false, reason);
}
