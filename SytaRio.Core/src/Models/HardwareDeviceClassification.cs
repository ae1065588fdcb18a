/*
 * Device match classes; LikelySameDevice is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum HardwareDeviceClassification
{
    LikelySameDevice,
    PartialHardwareMatch,
    DifferentDevice,
}
