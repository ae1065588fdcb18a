/*
 * Reasons a file version is captured; BaselineOnEnable is zero, the default.
 */
namespace SytaRio.Core.Models;

public enum FileVersionCaptureReason
{
    BaselineOnEnable,
    UnavailableOriginal,
    BackfillStart,
    ExternalChangeAccepted,
    BeforeOperation,
    Save,
}
