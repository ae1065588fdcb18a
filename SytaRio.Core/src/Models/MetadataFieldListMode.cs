/*
 * Field list modes; Complete is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum MetadataFieldListMode
{
    Complete,
    Essential,
}
