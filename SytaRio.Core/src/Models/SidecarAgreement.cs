/*
 * Sidecar agreement; Different is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum SidecarAgreement
{
    Different,
    NotApplicable,
    Identical,
}
