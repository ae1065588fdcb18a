namespace SytaRio.Core.Models;

[Flags]
public enum FileMetadataSections
{
    None = 0,
    File = 1,
    Exif = 2,
    Iptc = 4,
    // The panel asks for File, the metadata service reads Common, attribution AppMetadata:
    // all three are the file section built from the stored app-metadata JSON.
    Common = File,
    AppMetadata = File,
    All = File | Exif | Iptc,
}
