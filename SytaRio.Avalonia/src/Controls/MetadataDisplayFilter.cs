using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>Which metadata rows the panel lists under the chosen view mode.</summary>
internal static class MetadataDisplayFilter
{
    /// <summary>Every row is listed until the stored settings have been read.</summary>
    public static MetadataDisplaySettings CreateDefaultSettings() => new() { ViewMode = MetadataFieldListMode.Complete };

    /// <summary>
    /// The complete view lists every row; the essential view lists the tag keys of the section's
    /// essential list. A section without a list (or an empty list) is listed whole.
    /// </summary>
    public static bool ShouldDisplay(string section, string tagKey, MetadataDisplaySettings settings)
    {
        if (settings.ViewMode == MetadataFieldListMode.Complete)
            return true;
        IReadOnlyList<string>? essentials = section.ToUpperInvariant() switch
        {
            "FILE" => settings.EssentialFileTagKeys,
            "EXIF" => settings.EssentialExifTagKeys,
            "IPTC" => settings.EssentialIptcTagKeys,
            _ => null
        };
        return essentials is not { Count: > 0 }
            || essentials.Contains(tagKey, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsColorProfileField(string section, string tagKey)
        => string.Equals(tagKey, FileMetadataField.ColorProfileTagKey, StringComparison.Ordinal);
}
