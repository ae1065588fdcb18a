/*
 * Badge states; Enabled and Protected both alias Explicit, and None is default.
 */
namespace SytaRio.Core.Models;

public enum SafeWriteBadge
{
    None,
    Inherited,
    Explicit,
    Enabled = Explicit,
    Protected = Explicit,
}
