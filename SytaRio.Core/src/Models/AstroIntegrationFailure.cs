namespace SytaRio.Core.Models;

/// <summary>Why an integration was refused or did not finish (None: it succeeded).</summary>
public enum AstroIntegrationFailure
{
    None,
    NoUsableFrames,
    MissingAnalysis,
    MissingRegistration,
    TooFewFrames,
    InsufficientScratchSpace,
    UnreadableFrames,

    NoFrames = NoUsableFrames,
    NotAnalysed = MissingAnalysis,
    NotRegistered = MissingRegistration,
    FramesUnreadable = UnreadableFrames,
}
