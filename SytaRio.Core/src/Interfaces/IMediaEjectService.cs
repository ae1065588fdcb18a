/*
 * Ejects the media at a mount path and reports the outcome as a bool.
 */
namespace SytaRio.Core.Interfaces;

public interface IMediaEjectService
{
    Task<bool> EjectAsync(string mountPath, CancellationToken ct = default);
}
