/*
 * Logging verbosity values; Info and Information are distinct values, not aliases.
 */
namespace SytaRio.Core.Models;

public enum AppLoggingVerbosity
{
    Diagnostics,
    Quiet,
    Process,
    Debug,
    Information,
    Error,
    Info,
    Release,
}
