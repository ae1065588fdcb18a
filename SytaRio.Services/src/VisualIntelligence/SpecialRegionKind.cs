/*
 * Kinds of special regions; HumanFace is the default value (0).
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public enum SpecialRegionKind
{
    HumanFace,
    AnimalFace,
    Text,
    Subject
}
