/*
 * Sidecar naming styles; Canonical is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum SidecarNaming
{
    Canonical,
    Appended,
}
