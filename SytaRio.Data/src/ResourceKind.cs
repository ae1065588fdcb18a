namespace SytaRio.Data;

/// <summary>Where a scanned folder lives; the heavy-work limits are gentler on slower media.</summary>
public enum ResourceKind
{
    Local,
    Removable,
    Network
}
