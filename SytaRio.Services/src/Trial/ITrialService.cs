/*
 * Exposes trial options and computes the current trial status.
 */
namespace SytaRio.Services.Trial;

public interface ITrialService
{
   TrialOptions Options { get; }
   TrialStatus Evaluate();
}
