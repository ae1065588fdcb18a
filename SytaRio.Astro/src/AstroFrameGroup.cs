using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// One grouped run of frames and the session key they share.
/// </summary>
public sealed record AstroFrameGroup(string SessionKey, AstroSessionGroupingSource GroupingSource, IReadOnlyList<AstroFrameDescriptor> Frames)
{
    /// <summary>All members of a group share it — the key's type is what separates lights from a flat that happens to share every metadata column.</summary>
    public AstroFrameType FrameType => Frames.Count > 0 ? Frames[0].FrameType.Type : AstroFrameType.Unknown;

    /// <summary>
    /// Null where no member carried a usable timestamp — a group of undated flats
    /// has no start to speak of.
    /// </summary>
    public DateTime? Started => Frames
        .Select(f => f.Observed)
        .Where(t => t is not null)
        .Min();

    /// <summary>Null in the same cases <see cref="Started"/> is.</summary>
    public DateTime? Ended => Frames
        .Select(f => f.Observed)
        .Where(t => t is not null)
        .Max();
}
