/*
 * History actions for a transfer; Skip is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum FileTransferHistoryAction
{
    Skip,
    Cancel,
    KeepCleanOriginalBothDates,
    SwapPasteTimeFirst,
}
