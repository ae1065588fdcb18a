namespace SytaRio.Core.Models;

public enum RemovableMediaKind
{
    Unknown,
    Network,
    Optical,
    Removable,
    Fixed,
    CustomPath,
    NetworkDrive,
    RemovableMassStorage,
    NetworkShare,
    FixedInternal,
}
