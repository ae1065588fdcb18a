namespace SytaRio.Core.Models;

public enum CatalogStoragePreference
{
    Automatic,
    PreferSystemDrive,
    PreferDataDrive,
    Medium,
    Computer,
    Standard,
    OnMedia,
    LocalFallback,
}
