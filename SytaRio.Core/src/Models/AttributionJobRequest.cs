namespace SytaRio.Core.Models;

/// <summary>
/// A request to run the AI over files, given as inputs to the safe-root worker.
/// The files are supplied either by selection or by a non-recursive folder and
/// filter, so the worker holds a complete document list rather than crawling.
/// </summary>
public sealed class AttributionJobRequest
{
    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public AttributionJobMode Mode { get; init; }

    /// <summary>
    /// Starts as a fresh instance, so a request built without settings never carries a null here.
    /// </summary>
    public AttributionJobSettings Settings { get; init; } = new();

    /// <summary>
    /// The source of each item in queue order. The worker takes this order as
    /// given and never rediscovers it, so a folder or filter order it hands
    /// over is the order its filter produced.
    /// </summary>
    public IReadOnlyList<AttributionSourceFile> Items { get; init; } = [];
}
