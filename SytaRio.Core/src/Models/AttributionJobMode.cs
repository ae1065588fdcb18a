/*
 * Attribution job modes; BatchShared and Repeat alias SharedContextBatch and Resume.
 */
namespace SytaRio.Core.Models;

public enum AttributionJobMode
{
    PerImage,
    SharedContextBatch,
    Native,
    Resume,
    Batch,
    Single,
    BatchShared = SharedContextBatch,
    Repeat = Resume,
}
