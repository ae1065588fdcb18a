/*
 * Outcome of a trial check: licensed, still running, or expired.
 */
namespace SytaRio.Services.Trial;

public enum TrialState
{
   Licensed,
   Active,
   Expired,
}
