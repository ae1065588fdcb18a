/*
 * Patch region categories; HighDetail is first, so it is the default value (0).
 */
namespace SytaRio.Services.VisualIntelligence;

public enum PatchCategory
{
    HighDetail,
    StrongEdges,
    DefocusedRegion,
    FlatRegion,
    NoisyRegion,
    JpegArtifactRegion,
    FaceRegion,
    MainSubjectRegion,
    FineTextureRegion
}
