/*
 * Kinds of batch finding; eleven distinct values, with DestinationDisagreesWithPlan as zero and so
 * the default.
 */
namespace SytaRio.Core.Models;

public enum BatchFindingKind
{
    DestinationDisagreesWithPlan,
    ClaimedButContradicted,
    PublicationRefused,
    ArtifactMissing,
    RelationshipLost,
    OrphanedReleaseLink,
    CatalogRowMissing,
    PlanAltered,
    MetadataWriteMismatch,
    MetadataWriteUnverified,
    MetadataWriteUncertain,
}
