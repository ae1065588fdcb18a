/*
 * Transfer states; Claimed, Pending, Expired and Abandoned alias WaitingForTarget, Active, Unknown
 * and Failed.
 */
namespace SytaRio.Core.Models;

public enum EngineTransferState
{
    Unknown,
    WaitingForTarget,
    Completed,
    Cancelled,
    Failed,
    Active,
    Claimed = WaitingForTarget,
    Pending = Active,
    Expired = Unknown,
    Abandoned = Failed,
}
