namespace SytaRio.Services.Licensing;

/// <summary>
/// 设备识别输入 — 用于派生设备指纹以及生成激活码 payload。
///
/// VM 名单（VirtualBox/VMware/KVM/Hyper-V）由调用方提供 — 这里只是数据载体。
/// </summary>
public sealed record DeviceDescriptor(
    /// <summary>
    /// 用户可读设备名（机器名）。
    /// </summary>
    string DeviceName,
    /// <summary>
    /// OS 信息（"Windows 11 / Darwin 26.4 / Ubuntu 24.04 等）。
    /// </summary>
    string OsInfo,
    /// <summary>
    /// 是否虚拟机 — 由调用方根据 BIOS/dmidecode 输出判断。
    /// </summary>
    bool IsVm,
    /// <summary>
    /// 应用版本号 — 仅用于激活码 payload，不参与 fingerprint hash。
    /// </summary>
    string? AppVersion = null);
