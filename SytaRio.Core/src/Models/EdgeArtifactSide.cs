/*
 * Image edges; Top is zero, so a default side reads as Top.
 */
namespace SytaRio.Core.Models;

public enum EdgeArtifactSide
{
    Top,
    Bottom,
    Left,
    Right,
}
