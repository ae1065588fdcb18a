/*
 * Picks a session's frame type as text from its first frame, or Light when it has no frames.
 */
using SytaRio.Core.Models;

namespace SytaRio.Data.Repositories;

internal static class AstroSessionRecordExtensions
{
    public static string FrameTypeOfSession(this AstroSessionRecord session, IReadOnlyList<AstroSessionFrame> frames)
        => frames.Count > 0 ? frames[0].FrameType.ToString() : AstroFrameType.Light.ToString();
}
