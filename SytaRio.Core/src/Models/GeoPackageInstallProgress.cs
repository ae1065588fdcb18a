/*
 * Immutable progress snapshot: status text with completed and total unit counts.
 */
namespace SytaRio.Core.Models;

public sealed record GeoPackageInstallProgress
{
    public string Status { get; init; } = string.Empty;
    public int CompletedUnits { get; init; }
    public int TotalUnits { get; init; }
}
