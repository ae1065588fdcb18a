/*
 * Update check outcomes; UpdateAvailable is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum ApplicationUpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Disabled,
    NotConfigured,
    Failed,
    Unavailable,
}
