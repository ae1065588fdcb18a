/*
 * Badge states; Detected aliases Explicit, and None is the default.
 */
namespace SytaRio.Core.Models;

public enum FullFileVersionsBadge
{
    None,
    Explicit,
    Inherited,
    Detected = Explicit,
}
