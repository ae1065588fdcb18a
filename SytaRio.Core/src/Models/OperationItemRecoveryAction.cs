/*
 * Recovery actions; NoActionRequired shares Resume's value, NeedsPuttingBack shares
 * OfferRollback's.
 */
namespace SytaRio.Core.Models;

public enum OperationItemRecoveryAction
{
    Resume,
    OfferRollback,
    NeedsManualReview,
    NoActionRequired = Resume,
    NeedsPuttingBack = OfferRollback,
}
