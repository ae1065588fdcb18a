/*
 * Five maintenance states; an unset value defaults to Unavailable, the zero member.
 */
namespace SytaRio.App.Avalonia.Bootstrap;

internal enum MacCatalogMaintenanceStatus
{
    Unavailable,
    NotRegistered,
    Enabled,
    RequiresApproval,
    Failed
}
