namespace SytaRio.Services;

/// <summary>Section and group names of the fields the application itself contributes (astro frame values).</summary>
internal static class FileMetadataConstants
{
    public const string AppMetadataSection = "App";
    public const string AppMetadataGroup = "Astro";
}
