/*
 * Why a scan stopped; StorageDeviceUnavailable aliases StorageUnavailable, None is default.
 */
namespace SytaRio.Core.Models;

public enum FileScanStopReason
{
    None,
    NetworkResourceUnavailable,
    StorageUnavailable,
    CatalogLocked,
    StorageDeviceUnavailable = StorageUnavailable,
}
