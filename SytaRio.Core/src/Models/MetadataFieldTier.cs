/*
 * Field storage tiers; CatalogJson is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum MetadataFieldTier
{
    CatalogJson,
    IndexedScalar,
    IndexedText,
    Structured,
    Description,
}
