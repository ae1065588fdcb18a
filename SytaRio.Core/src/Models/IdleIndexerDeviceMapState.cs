/*
 * Device map states; Configured is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum IdleIndexerDeviceMapState
{
    Configured,
    Mapping,
    Unavailable,
    Pending,
    Error,
    Completed,
    Ready,
}
