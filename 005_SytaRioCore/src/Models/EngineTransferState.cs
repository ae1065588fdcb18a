namespace SytaRio.Core.Models;

public enum EngineTransferState
{
    Unknown,
    WaitingForTarget,
    Completed,
    Cancelled,
    Failed,
    Active,
    Claimed,
    Pending,
    Expired,
    Abandoned,
}
