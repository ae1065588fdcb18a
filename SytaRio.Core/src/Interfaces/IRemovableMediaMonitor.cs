using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Watches for volumes being mounted and removed.</summary>
public interface IRemovableMediaMonitor
{
    event EventHandler<MediaVolumesChangedEventArgs>? VolumesChanged;

    /// <summary>Raised once the first complete snapshot of the volumes has been taken.</summary>
    event EventHandler? SnapshotReady;

    IReadOnlyList<MediaVolume> CurrentVolumes { get; }

    void Start();

    void RequestRefresh();
}
