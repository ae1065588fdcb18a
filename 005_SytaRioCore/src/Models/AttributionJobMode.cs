namespace SytaRio.Core.Models;

public enum AttributionJobMode
{
    PerImage,
    SharedContextBatch,
    BatchShared,
    Native,
    Resume,
    Repeat,
    Batch,
    Single,
}
