namespace SytaRio.Core.Models;

/// <summary>The user's choice for a frame of a session: left to the scorer, kept or rejected.</summary>
/// <remarks>
/// Stored by name. A kept or rejected frame is stored as UserKeep / UserReject (the first name of
/// its value), the names the session repository keeps when the sessions are grouped again.
/// </remarks>
public enum AstroSessionInclusion
{
    Automatic,
    UserKeep,
    UserReject,

    Included = UserKeep,
    Rejected = UserReject,
    Auto = Automatic,
    AutoKeep = Automatic,
    Keep = UserKeep,
    Reject = UserReject,
}
