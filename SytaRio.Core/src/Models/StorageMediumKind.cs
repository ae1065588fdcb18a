/*
 * Kinds of storage medium; Unknown is zero, the default of an unset field.
 */
namespace SytaRio.Core.Models;

public enum StorageMediumKind
{
    Unknown,
    Removable,
    Floppy,
    Optical,
    Virtual,
    FlashCard,
    Solid,
    Rotational,
    SdCard,
    Ssd,
    AccessCard,
    UsbFlashDrive,
    Hdd,
}
