namespace SytaRio.Core.Interfaces;

/// <summary>The font families a watermark can be set in.</summary>
public interface IWatermarkFontCatalog
{
    string? DefaultFamily { get; }

    IReadOnlyList<string> ListFamilies();
}
