using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// One-line informational log entries under a named category, for services that hold only a
/// logger factory.
/// </summary>
internal static class RuntimeLogger
{
    internal static void Log(ILoggerFactory? loggerFactory, string category, string message)
    {
        if (loggerFactory is null || string.IsNullOrEmpty(message))
        {
            return;
        }

        loggerFactory.CreateLogger(string.IsNullOrWhiteSpace(category) ? nameof(RuntimeLogger) : category)
            .LogInformation("{Message}", message);
    }
}
