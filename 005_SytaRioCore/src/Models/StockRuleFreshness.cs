namespace SytaRio.Core.Models;

public enum StockRuleFreshness
{
    NeverChecked,
    Stale,
    NeverVerified,
    NotAssessable,
    Current,
}
