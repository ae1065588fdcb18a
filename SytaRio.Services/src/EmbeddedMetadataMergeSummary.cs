namespace SytaRio.Services;

/// <summary>
/// The TIFF tags met while merging embedded metadata directories, and those met more than once.
/// </summary>
internal record struct EmbeddedMetadataMergeSummary(HashSet<ushort> tags, HashSet<ushort> repeated);
