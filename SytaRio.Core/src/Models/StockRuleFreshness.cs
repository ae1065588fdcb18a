/*
 * Grades how current a stock rule is; NeverChecked aliases NeverVerified.
 */
namespace SytaRio.Core.Models;

public enum StockRuleFreshness
{
    Stale,
    NeverVerified,
    NotAssessable,
    Current,
    NeverChecked = NeverVerified,
}
