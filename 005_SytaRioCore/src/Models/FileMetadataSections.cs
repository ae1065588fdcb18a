namespace SytaRio.Core.Models;

[Flags]
public enum FileMetadataSections
{
    None = 0,
    File = 1,
    Exif = 2,
    Iptc = 4,
    Common = 8,
    AppMetadata = 16,
    All = File | Exif | Iptc | Common | AppMetadata,
}
