namespace SytaRio.Core.Models;

/// <summary>สรุปผลการ capture optimized-files baseline แบบ batch</summary>
public sealed record MetadataBaselineBatchResult
{
    /// <summary>จำนวนรูปทั้งหมดที่ตรวจ</summary>
    public required int Examined { get; init; }

    /// <summary>จำนวนรูปที่ capture ลง sidecar ได้</summary>
    public required int Captured { get; init; }

    /// <summary>จำนวนรูปที่ยังไม่รองรับ แต่เป็นผลที่คาดหมายได้ตามรูปแบบไฟล์</summary>
    public required int Unsupported { get; init; }

    /// <summary>จำนวนรายการที่ skip เพราะ baseline ปัจจุบันตรงอยู่แล้ว</summary>
    public required int Skipped { get; init; }
}
