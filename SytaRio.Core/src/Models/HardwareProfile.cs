/*
 * Holds one machine's hardware identifiers in an immutable record and offers two views of them: a
 * name-to-value map for building fingerprints, and a masked copy for reporting.
 * GetFingerprintFieldValue reads through that map, and ToSanitizedProfile passes each identifier
 * through SanitizeValue. The methods share nothing beyond the record's init-only properties, so
 * calls can come in any order.
 */
namespace SytaRio.Core.Models;

/// <summary>
/// 机器级硬件指纹。业务层按需选字段组合成指纹，而不是把这里的每一项都一起用。
/// </summary>
public sealed record class HardwareProfile
{
    /// <summary>BIOS/UEFI 暴露的机器 UUID，是重装系统后最稳定的通用字段。</summary>
    public string SystemUuid { get; init; }

    /// <summary>主板或 SMBIOS 中的 BIOS 序列号，适合作为硬件组合指纹的一部分。</summary>
    public string BiosSerialNumber { get; init; }

    /// <summary>主板（BaseBoard）序列，比 BIOS 更容易随主板替换而变化。</summary>
    public string BaseBoardSerialNumber { get; init; }

    /// <summary>主板型号等标识，可与其他 BaseBoard 字段一起使用。</summary>
    public string BaseBoardProduct { get; init; }

    /// <summary>机箱序列号，有的品牌机会填这里而不是 BIOS 或主板。</summary>
    public string SystemEnclosureSerialNumber { get; init; }

    /// <summary>处理器标识，常用于区分同型号主板但不同 CPU 的机器。</summary>
    public string ProcessorId { get; init; }

    /// <summary>系统盘卷序列；重装到不同盘符或盘序号后，这个值仍然有参考价值。</summary>
    public string SystemDriveVolumeSerial { get; init; }

    /// <summary>Windows 安装生成的 MachineGuid，可作为软硬件联合指纹的一部分。</summary>
    public string MachineGuid { get; init; }

    /// <summary>是否识别到 TPM；如果存在，TPM 元数据或导出 RawID 可以增强区分度。</summary>
    public bool? TpmPresent { get; init; }

    /// <summary>TPM 供应商标识，可帮助与其他设备区分，但不是首选的主身份键。</summary>
    public string TpmManufacturer { get; init; }

    /// <summary>TPM 版本信息，通常用于辅助排查和风险评估。</summary>
    public string TpmVersion { get; init; }

    /// <summary>机器制造商名称，适合用于展示或辅助判断。</summary>
    public string SystemManufacturer { get; init; }

    /// <summary>机器型号或主板型号，适合做低权重辅助指纹。</summary>
    public string SystemModel { get; init; }

    /// <summary>BIOS 版本号，仅做辅助信号，不应单独作为主键。</summary>
    public string BiosVersion { get; init; }

    /// <summary>是否识别为虚拟机或容器环境。</summary>
    public bool IsVirtualMachine { get; init; }

    /// <summary>是否疑似虚拟机克隆模板；命中后业务端可拒绝该采集结果。</summary>
    public bool IsSuspiciousVirtualMachineClone { get; init; }

    /// <summary>该快照的采集时间。</summary>
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>可选的探测说明，用于记录缺失字段或识别边界。</summary>
    public IReadOnlyList<string> DetectionNotes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 将硬件字段映射成业务指纹可消费的字段名/值集合。
    /// </summary>
    /// <returns>硬件字段名到字段值的映射；缺失的字段值为 <see langword="null"/>。</returns>
    public IReadOnlyDictionary<string, string> GetFingerprintFieldMap()
    {
        // A new map is built on each call, holding only nine fields; the manufacturer, model, BIOS
        // version, TPM details and virtual machine flags are left out. The key comparer ignores
        // case, so "uuid" finds "UUID". TPM becomes "PRESENT" only when TpmPresent is true; false
        // and unknown both map to null.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["UUID"] = this.SystemUuid,
            ["BIOS_SERIAL"] = this.BiosSerialNumber,
            ["BASEBOARD_SERIAL"] = this.BaseBoardSerialNumber,
            ["BASEBOARD_PRODUCT"] = this.BaseBoardProduct,
            ["SYSTEM_ENCLOSURE_SERIAL"] = this.SystemEnclosureSerialNumber,
            ["CPU_ID"] = this.ProcessorId,
            ["SYSTEM_DRIVE_VOLUME_SERIAL"] = this.SystemDriveVolumeSerial,
            ["MACHINE_GUID"] = this.MachineGuid,
            ["TPM"] = this.TpmPresent == true ? "PRESENT" : null
        };
    }

    /// <summary>
    /// 获取指定指纹字段的原始值。
    /// </summary>
    /// <param name="fieldName">硬件指纹字段名，大小写不敏感。</param>
    /// <returns>字段存在时返回原始值，否则返回 <see langword="null"/>。</returns>
    public string? GetFingerprintFieldValue(string fieldName)
    {
        // The whole map is rebuilt for every lookup. Unknown names and known fields whose value is
        // null both return null, so callers can't tell them apart.
        return this.GetFingerprintFieldMap().TryGetValue(fieldName, out string? fingerprintValue)
            ? fingerprintValue
            : null;
    }

    /// <summary>
    /// 创建适合上报到业务端的脱敏视图。
    /// </summary>
    /// <returns>敏感标识符已被部分遮罩的硬件指纹副本。</returns>
    public HardwareProfile ToSanitizedProfile()
    {
        // The with-expression copies every other property unchanged, so manufacturer, model, BIOS
        // version, TpmPresent, the virtual machine flags and DetectionNotes stay readable.
        // CapturedAtUtc keeps the original capture time, because field initializers don't run
        // again.
        return this with
        {
            SystemUuid = SanitizeValue(this.SystemUuid),
            BiosSerialNumber = SanitizeValue(this.BiosSerialNumber),
            BaseBoardSerialNumber = SanitizeValue(this.BaseBoardSerialNumber),
            BaseBoardProduct = SanitizeValue(this.BaseBoardProduct),
            SystemEnclosureSerialNumber = SanitizeValue(this.SystemEnclosureSerialNumber),
            ProcessorId = SanitizeValue(this.ProcessorId),
            SystemDriveVolumeSerial = SanitizeValue(this.SystemDriveVolumeSerial),
            MachineGuid = SanitizeValue(this.MachineGuid),
            TpmManufacturer = SanitizeValue(this.TpmManufacturer),
            TpmVersion = SanitizeValue(this.TpmVersion)
        };
    }

    /// <summary>
    /// 遮罩长标识符，保留前后少量字符用于排障。
    /// </summary>
    /// <param name="value">硬件标识原始值。</param>
    /// <returns>空值保持不变；过短值用星号遮罩；较长值保留前后片段。</returns>
    private static string? SanitizeValue(string? value)
    {
        // Null, empty and whitespace-only values come back exactly as given, spaces included.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Length is measured after trimming, so padding neither exposes extra characters nor
        // pushes a short value past the threshold.
        string trimmed = value.Trim();
        if (trimmed.Length <= 8)
        {
            // For example, "ABC12345" (8 characters) becomes "********", which keeps the length
            // but no content.
            return new string('*', trimmed.Length);
        }

        // Output is always 11 characters whatever the input length: "0123456789AB" becomes
        // "0123***89AB". A 9-character value hides only its middle character.
        return $"{trimmed[..4]}***{trimmed[^4..]}";
    }
}
