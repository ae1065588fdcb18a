/*
 * GPU description; Vendor and Name default to empty, while VRAM and driver details may stay null.
 */
namespace SytaRio.Core.Models;

public sealed record GpuRuntimeInfo
{
    public string Vendor { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public double? VramGb { get; init; }
    public string? DriverVersion { get; init; }
    public string? DriverDate { get; init; }
}
