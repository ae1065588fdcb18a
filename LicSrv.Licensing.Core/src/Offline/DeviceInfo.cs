using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Offline;

/// <summary>
/// The device an offline license request was made on, as the user sees it. It does not take part
/// in the fingerprint.
/// </summary>
public sealed record DeviceInfo
{
    [JsonPropertyName("device_name")] public required string DeviceName { get; init; }

    [JsonPropertyName("os_info")] public required string OsInfo { get; init; }

    [JsonPropertyName("is_vm")] public bool IsVm { get; init; }

    [JsonPropertyName("app_version")] public string? AppVersion { get; init; }
}
