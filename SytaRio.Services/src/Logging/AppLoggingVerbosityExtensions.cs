/*
 * Converts the app's logging verbosity setting to and from its stored text form, and maps it onto
 * Serilog and Microsoft.Extensions.Logging minimum levels. Every conversion first normalizes any
 * value other than Info, Process or Debug to Info.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace SytaRio.Services.Logging;

public static class AppLoggingVerbosityExtensions
{
    public static AppLoggingVerbosity Normalize(this AppLoggingVerbosity verbosity)
        => verbosity is AppLoggingVerbosity.Info or AppLoggingVerbosity.Process or AppLoggingVerbosity.Debug
            ? verbosity
            : AppLoggingVerbosity.Info;

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " Debug " parses. Null or unknown text
    /// yields Info and returns false.
    /// </summary>
    public static bool TryParse(string? raw, out AppLoggingVerbosity verbosity)
    {
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "info":
                verbosity = AppLoggingVerbosity.Info;
                return true;
            case "process":
                verbosity = AppLoggingVerbosity.Process;
                return true;
            case "debug":
                verbosity = AppLoggingVerbosity.Debug;
                return true;
            default:
                verbosity = AppLoggingVerbosity.Info;
                return false;
        }
    }

    public static string ToStorageValue(this AppLoggingVerbosity verbosity)
        => verbosity.Normalize().ToString().ToLowerInvariant();

    public static LogEventLevel ToSerilogLevel(this AppLoggingVerbosity verbosity)
        => verbosity.Normalize() switch
        {
            AppLoggingVerbosity.Process => LogEventLevel.Debug,
            AppLoggingVerbosity.Debug => LogEventLevel.Verbose,
            _ => LogEventLevel.Information
        };

    public static LogLevel ToMicrosoftLogLevel(this AppLoggingVerbosity verbosity)
        => verbosity.Normalize() switch
        {
            AppLoggingVerbosity.Process => LogLevel.Debug,
            AppLoggingVerbosity.Debug => LogLevel.Trace,
            _ => LogLevel.Information
        };
}
