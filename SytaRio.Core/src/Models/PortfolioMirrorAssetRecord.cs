/*
 * Holds one asset seen in a portfolio source: its keys and kind (default "image"), canonical and
 * preview URLs, and a cached preview path with dimensions and orientation. It also keeps optional
 * DHash64 and PHash64 values with their fingerprint profile, and the run ids and UTC times when it
 * was first and last seen.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed class PortfolioMirrorAssetRecord
{
    public Guid AssetRowId { get; set; }
    public Guid SourceId { get; set; }
    public string SourceAssetKey { get; set; } = string.Empty;
    public string SourceAssetId { get; set; }
    public string AssetKind { get; set; } = "image";
    public string CanonicalUrl { get; set; } = string.Empty;
    public string? PreviewUrl { get; set; }
    public string? PreviewCacheRelativePath { get; set; }
    public int? PreviewWidth { get; set; }
    public int? PreviewHeight { get; set; }
    public string? OrientationCode { get; set; }
    public ulong? DHash64 { get; set; }
    public ulong? PHash64 { get; set; }
    public string? FingerprintProfile { get; set; }
    public Guid FirstSeenRunId { get; set; }
    public Guid LastSeenRunId { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
