/*
 * Identifies log events whose SourceContext property is exactly the full type name of
 * ProcessMemoryMonitor.
 */
using Serilog.Events;

namespace SytaRio.Services.Diagnostics;

public static class MemoryLogRouting
{
    public static bool IsMemoryEvent(LogEvent entry) =>
        entry.Properties.TryGetValue("SourceContext", out var value)
        && value is ScalarValue { Value: string context }
        && context == typeof(ProcessMemoryMonitor).FullName;
}
