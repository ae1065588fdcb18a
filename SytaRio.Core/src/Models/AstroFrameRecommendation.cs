namespace SytaRio.Core.Models;

/// <summary>
/// The quality verdict on a frame. Keep, Soft and Reject are declared best to worst: the scorer
/// relies on worse verdicts having higher values.
/// </summary>
public enum AstroFrameRecommendation
{
    Keep,
    Soft,
    Reject,
    /// <summary>Not judged: no stars measured, or a rejection that rests on too little.</summary>
    Unusable,
    /// <summary>No verdict recorded yet.</summary>
    Review,

    Accept = Keep,
}
