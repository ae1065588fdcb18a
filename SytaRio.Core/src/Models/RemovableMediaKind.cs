/*
 * Media kinds; NetworkDrive and NetworkShare alias Network, and the others alias Removable and
 * Fixed.
 */
namespace SytaRio.Core.Models;

public enum RemovableMediaKind
{
    Unknown,
    Network,
    Optical,
    Removable,
    Fixed,
    CustomPath,
    NetworkDrive = Network,
    RemovableMassStorage = Removable,
    NetworkShare = Network,
    FixedInternal = Fixed,
}
