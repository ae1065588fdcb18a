/*
 * Supplies the current UTC time behind an interface so it can be swapped.
 */
namespace SytaRio.Services.Trial;

public interface ITrialClock
{
   DateTime UtcNow { get; }
}
