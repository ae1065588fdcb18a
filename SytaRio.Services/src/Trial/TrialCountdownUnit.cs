/*
 * Unit in which remaining trial time is counted.
 */
namespace SytaRio.Services.Trial;

public enum TrialCountdownUnit
{
   Days,
   Hours,
   Minutes,
}
