/*
 * Immutable records for AI assets: where to download one, its remote version and SHA-256 metadata,
 * and a manifest whose entries combine both with an install time.
 */
namespace SytaRio.Services;

internal sealed record DownloadableAiAsset(string FileName, string Url, string TargetRelativePath);

internal sealed record RemoteAiAssetMetadata(string FileId, string OriginalName, int VersionNumber, string Sha256);

internal sealed record InstalledAiAssetManifestEntry
{
    /// <summary>
    /// String properties default to empty, so an entry built without them holds no null strings.
    /// </summary>
    public string FileName { get; init; } = string.Empty;
    public string TargetRelativePath { get; init; } = string.Empty;
    public string SourceUrl { get; init; } = string.Empty;
    public string FileId { get; init; } = string.Empty;
    public string OriginalName { get; init; } = string.Empty;
    public int VersionNumber { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public DateTime InstalledUtc { get; init; }
}

internal sealed record InstalledAiAssetManifest
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<InstalledAiAssetManifestEntry> Assets { get; init; } = [];
}
