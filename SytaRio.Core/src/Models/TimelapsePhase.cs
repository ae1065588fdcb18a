/*
 * Phases of time-lapse work: Analyzing (zero, the default), Encoding, Finalizing.
 */
namespace SytaRio.Core.Models;

public enum TimelapsePhase
{
    Analyzing,
    Encoding,
    Finalizing,
}
