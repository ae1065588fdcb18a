/*
 * Stands in as the hardware collector and returns an otherwise empty profile with one note saying
 * collection is unsupported here.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class NullHardwareCollector : IHardwareCollector
{
    public Task<HardwareProfile> CollectAsync(CancellationToken ct = default) =>
        Task.FromResult(new HardwareProfile
        {
            DetectionNotes = ["Hardware collection is not supported on this platform."]
        });
}
