/*
 * Edge artifact kinds; Overscan is zero and thus the default.
 */
namespace SytaRio.Core.Models;

public enum EdgeArtifactKind
{
    Overscan,
    ConverterResidue,
}
