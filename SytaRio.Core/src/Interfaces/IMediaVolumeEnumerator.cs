using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IMediaVolumeEnumerator
{
    IReadOnlyList<MediaVolume> EnumerateVolumes();

    /// <summary>False when the volumes could not be listed (the list is then empty).</summary>
    bool TryEnumerateVolumes(out IReadOnlyList<MediaVolume> volumes);
}
