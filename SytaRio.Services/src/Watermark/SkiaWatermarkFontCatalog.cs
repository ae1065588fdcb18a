using SytaRio.Core.Interfaces;
using SkiaSharp;

namespace SytaRio.Services.Watermark;

/// <summary>The font families installed on the system, as Skia (which draws the stamp) sees them.</summary>
public sealed class SkiaWatermarkFontCatalog : IWatermarkFontCatalog
{
    public string? DefaultFamily
    {
        get
        {
            string family = SKTypeface.Default.FamilyName;
            return string.IsNullOrWhiteSpace(family) ? null : family;
        }
    }

    public IReadOnlyList<string> ListFamilies() => SKFontManager.Default.GetFontFamilies()
        .Where(family => !string.IsNullOrWhiteSpace(family))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.CurrentCultureIgnoreCase)
        .ToList();
}
