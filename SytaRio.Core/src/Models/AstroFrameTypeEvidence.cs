namespace SytaRio.Core.Models;

/// <summary>
/// What a frame type decision rests on, declared weakest to strongest
/// (<see cref="AstroFrameTypeDecision.IsSupersededBy"/> compares the numeric order).
/// </summary>
public enum AstroFrameTypeEvidence
{
    None,
    Exposure,
    Filename,
    Folder,
    Header,
}
