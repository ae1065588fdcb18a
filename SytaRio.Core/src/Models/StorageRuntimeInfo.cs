/*
 * Pairs a storage root path with free space in gigabytes, which may be null.
 */
namespace SytaRio.Core.Models;

public sealed record StorageRuntimeInfo
{
    public string RootPath { get; init; } = string.Empty;
    public double? FreeSpaceGb { get; init; }
}
