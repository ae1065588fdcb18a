namespace SytaRio.Core.Models;

public enum SafeWriteBadge
{
    None,
    Enabled,
    Inherited,
    Explicit,
    Protected,
}
