namespace SytaRio.Core.Models;

/// <summary>ค่าที่แสดงสำหรับ UI เท่านั้น</summary>
public sealed class MetadataDisplaySettings
{
    /// <summary>โหมดแสดงรายการ field ใน sidecar editor</summary>
    public MetadataFieldListMode ViewMode { get; init; }

    /// <summary>File tag keys สำหรับ Show Essential</summary>
    public IReadOnlyList<string> EssentialFileTagKeys { get; init; } = [];

    /// <summary>EXIF tag keys สำหรับ Show Essential</summary>
    public IReadOnlyList<string> EssentialExifTagKeys { get; init; } = [];

    /// <summary>IPTC tag keys สำหรับ Show Essential</summary>
    public IReadOnlyList<string> EssentialIptcTagKeys { get; init; } = [];
}
