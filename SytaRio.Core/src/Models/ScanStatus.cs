/*
 * Scan statuses; Completed is zero, so a default reads as Completed.
 */
namespace SytaRio.Core.Models;

public enum ScanStatus
{
    Completed,
    Failed,
}
