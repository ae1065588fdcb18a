namespace SytaRio.Core.Interfaces;

/// <summary>What became of the custody copy once an edit was published.</summary>
public sealed record CustodyOutcome(CustodyVerdict Verdict, string? CopyPath)
{
    public static CustodyOutcome NothingWasHeld { get; } = new(CustodyVerdict.NothingWasHeld, null);
}
