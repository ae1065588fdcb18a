namespace SytaRio.Core.Models;

/// <summary>The user's choice for a frame of a session: left to the scorer, kept or rejected.</summary>
public enum AstroSessionInclusion
{
    Automatic,
    Included,
    Rejected,

    Auto = Automatic,
    AutoKeep = Automatic,
    Keep = Included,
    Reject = Rejected,
}
