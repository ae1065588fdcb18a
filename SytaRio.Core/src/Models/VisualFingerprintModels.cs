/*
 * Types for computing and storing 64-bit dHash and pHash image fingerprints. The options carry a
 * size limit and a profile name, the result holds both hashes with source dimensions, and the
 * record is the stored form with nullable hash fields. Profile constants name each variant, and
 * AreComparable decides whether two stored profiles may be compared.
 */
namespace SytaRio.Core.Models;

public sealed class VisualFingerprintComputationOptions
{
    public int MaxLongSide { get; init; } = 256;
    public string FingerprintProfile { get; init; } = VisualFingerprintProfiles.DHash64PHash64V1;

    /// <summary>
    /// One shared instance with the same values as a fresh new(): 256 and the base profile.
    /// </summary>
    public static VisualFingerprintComputationOptions Default { get; } =
        new()
        {
            MaxLongSide = 256,
            FingerprintProfile = VisualFingerprintProfiles.DHash64PHash64V1
        };

    public static VisualFingerprintComputationOptions PortfolioPreview320 { get; } =
        new()
        {
            MaxLongSide = 320,
            FingerprintProfile = VisualFingerprintProfiles.RasterPortfolioPreview320
        };
}

public sealed class VisualFingerprintComputationResult
{
    /// <summary>
    /// Required members make the compiler reject any initializer that leaves out a hash, a
    /// dimension or the profile.
    /// </summary>
    public required ulong DHash64 { get; init; }
    public required ulong PHash64 { get; init; }
    public required int SourceWidth { get; init; }
    public required int SourceHeight { get; init; }
    public required string FingerprintProfile { get; init; }
}

public sealed class VisualFingerprintRecord
{
    public required Guid Id { get; init; }
    /// <summary>The stored fingerprint_id: <see cref="Id"/> as text, null while Id is empty.</summary>
    public string? FingerprintId => Id == Guid.Empty ? null : Id.ToString();
    public required Guid MediaFileId { get; init; }
    public required string FingerprintType { get; init; }
    public required string FingerprintProfile { get; init; }
    public long? TimestampMs { get; init; }
    /// <summary>
    /// These are nullable here, unlike in the computation result, so a record can exist without
    /// hash values.
    /// </summary>
    public ulong? DHash64 { get; init; }
    public ulong? PHash64 { get; init; }
    public int? SourceWidth { get; init; }
    public int? SourceHeight { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
}

public static class VisualFingerprintProfiles
{
    public const string DHash64PHash64V1 = "dhash64_phash64_v1";
    public const string DHash64PHash64V1PortfolioPreview320 = "dhash64_phash64_v1_portfolio_preview_320";
    public const string DHash64PHash64V1RawEmbeddedThumb320Q60 = "dhash64_phash64_v1_raw_embedded_thumb_320q60";
    public const string DHash64PHash64V1Original = "dhash64_phash64_v1_original";
    public const string RasterPortfolioPreview320 =
        "dhash64_phash64_v1_raster1_portfolio_preview_320";
    public const string RasterRawEmbeddedThumbnail320Q60 =
        "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60";
    public const string RasterOriginal =
        "dhash64_phash64_v1_raster1_original";

    /// <summary>
    /// Comparable only when both names are non-blank, neither is the base DHash64PHash64V1 profile,
    /// and they match ordinally: two RasterOriginal values compare, while two DHash64PHash64V1
    /// values, or RasterOriginal against RasterPortfolioPreview320, do not.
    /// </summary>
    public static bool AreComparable(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        !string.Equals(left, DHash64PHash64V1, StringComparison.Ordinal) &&
        !string.Equals(right, DHash64PHash64V1, StringComparison.Ordinal) &&
        string.Equals(left, right, StringComparison.Ordinal);
}
