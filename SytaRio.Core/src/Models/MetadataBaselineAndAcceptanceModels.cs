namespace SytaRio.Core.Models;

/// <summary>ผลการยืนยันค่าที่เห็นไฟล์เปลี่ยนจากภายนอก</summary>
public sealed record ExternalChangeAcceptance
{
    /// <summary>path ของรูปที่ยืนยัน</summary>
    public required string FilePath { get; init; }

    /// <summary>ผลการยืนยัน: externally modified หรือ externally accepted</summary>
    public required ExternalChangeAcceptanceOutcome Outcome { get; init; }

    /// <summary>ค่าจริงในไฟล์ถูกเก็บเป็น baseline ใหม่แล้ว</summary>
    public required bool BaselineRetaken { get; init; }

    /// <summary>ข้อความอธิบาย เช่น skip หรือ error</summary>
    public string? Message { get; init; }
}

/// <summary>สรุปผลการ bulk accept มากกว่าหนึ่งรูป</summary>
public sealed record ExternalChangeAcceptanceSummary
{
    /// <summary>จำนวนรูปที่ผ่านการยืนยัน</summary>
    public required int Accepted { get; init; }

    /// <summary>จำนวน baseline ที่ถูกเก็บใหม่</summary>
    public required int BaselinesRetaken { get; init; }

    /// <summary>จำนวนรูปที่ fail</summary>
    public required int Failed { get; init; }

    /// <summary>ผลของแต่ละรูป เรียงตามลำดับ path ที่ส่งเข้ามา</summary>
    public IReadOnlyList<ExternalChangeAcceptance> Results { get; init; } = [];
}

/// <summary>ความคืบหน้าการ bulk accept</summary>
public sealed record ExternalChangeAcceptanceProgress(int Done, int Total, string CurrentFilePath);
