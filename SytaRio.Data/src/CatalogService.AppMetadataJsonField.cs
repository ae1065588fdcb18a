namespace SytaRio.Data;

public sealed partial class CatalogService
{
    /// <summary>
    /// One stored app metadata field as the catalogue keeps it in app_metadata_json (the names the
    /// metadata service writes).
    /// </summary>
    private sealed partial class AppMetadataJsonField
    {
        public string? GroupName { get; init; }
        public string? TagKey { get; init; }
        public string? DisplayName { get; init; }
        public string? Value { get; init; }
        public string? ValueTypeName { get; init; }
    }
}
