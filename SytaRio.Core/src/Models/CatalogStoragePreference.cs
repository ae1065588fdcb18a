/*
 * Storage preferences: three values, and every other name aliases Automatic, PreferSystemDrive or
 * PreferDataDrive.
 */
namespace SytaRio.Core.Models;

public enum CatalogStoragePreference
{
    Automatic,
    PreferSystemDrive,
    PreferDataDrive,
    Medium = PreferDataDrive,
    Computer = PreferSystemDrive,
    Standard = Automatic,
    OnMedia = PreferDataDrive,
    LocalFallback = PreferSystemDrive,
}
