namespace SytaRio.Core.Models;

/// <summary>The volumes mounted and removed since the last snapshot, and the volumes now present.</summary>
public sealed class MediaVolumesChangedEventArgs : EventArgs
{
    public IReadOnlyList<MediaVolume> Mounted { get; init; } = Array.Empty<MediaVolume>();
    public IReadOnlyList<MediaVolume> Unmounted { get; init; } = Array.Empty<MediaVolume>();
    public IReadOnlyList<MediaVolume> Current { get; init; } = Array.Empty<MediaVolume>();
}
