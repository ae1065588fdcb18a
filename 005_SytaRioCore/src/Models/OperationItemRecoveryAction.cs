namespace SytaRio.Core.Models;

public enum OperationItemRecoveryAction
{
    Resume,
    OfferRollback,
    NoActionRequired,
    NeedsPuttingBack,
    NeedsManualReview,
}
