/*
 * Shapes the values offered by the local catalog filters. Each option value pairs a key with a
 * display label and the number of matching items. CatalogLocalFilterOptions holds one list per
 * filter dimension, and each list defaults to an empty array, so an unset dimension enumerates as
 * empty rather than null.
 */
namespace SytaRio.Core.Models;

public sealed record CatalogLocalFilterOptionValue
{
    public required string Key { get; init; }

    public required string DisplayText { get; init; }

    /// <summary>
    /// Required like Key and DisplayText, so an option value cannot be built without its count.
    /// </summary>
    public required int Count { get; init; }
}

public sealed class CatalogLocalFilterOptions
{
    /// <summary>Readiness key of files fit for any (commercial) submission; other keys (not ready, editorial only) are not ready for commercial submission.</summary>
    public const string SubmissionReadinessAlways = "commercial_ready";

    /// <summary>
    /// Empty by default, so callers can enumerate any dimension without a null check.
    /// </summary>
    public IReadOnlyList<CatalogLocalFilterOptionValue> FileTypes { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();

    public IReadOnlyList<CatalogLocalFilterOptionValue> DateTakenValues { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();

    public IReadOnlyList<CatalogLocalFilterOptionValue> CameraModels { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();

    public IReadOnlyList<CatalogLocalFilterOptionValue> LensModels { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();

    public IReadOnlyList<CatalogLocalFilterOptionValue> IsoValues { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();

    public IReadOnlyList<CatalogLocalFilterOptionValue> SubmissionReadinessValues { get; init; } =
        Array.Empty<CatalogLocalFilterOptionValue>();
}
