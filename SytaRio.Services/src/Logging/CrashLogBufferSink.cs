/*
 * A Serilog sink that keeps the most recent formatted events in a bounded queue and writes them to
 * a timestamped crash log file. A file is written when an Error-or-higher event carrying an
 * exception arrives, or when FlushToCrashLog is called directly. The sync lock guards the queue
 * and the duplicate-suppression state. The interlocked isFlushing flag lets only one file write
 * run at a time.
 */
using System.Globalization;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace SytaRio.Services.Logging;

public sealed class CrashLogBufferSink : ILogEventSink
{
    private readonly string crashDirectory;
    private readonly int capacity;
    private readonly object sync = new();
    private readonly Queue<string> entries = new();
    private string? lastFlushSignature;
    private DateTimeOffset lastFlushUtc = DateTimeOffset.MinValue;
    private int isFlushing;

    public CrashLogBufferSink(string crashDirectory, int capacity = 200)
    {
        this.crashDirectory = crashDirectory;
        // Capacity has a floor of 16, so asking for 5 still keeps 16 events.
        this.capacity = Math.Max(16, capacity);
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent is null)
        {
            return;
        }

        // The event is queued before flushing, so the triggering event is the last buffered entry
        // written to its own crash file.
        Enqueue(FormatLogEvent(logEvent));

        if (logEvent.Exception is not null && logEvent.Level >= LogEventLevel.Error)
        {
            FlushToCrashLog("handled-exception", logEvent);
        }
    }

    public string? FlushToCrashLog(string reason, LogEvent? triggeringEvent = null)
    {
        var now = DateTimeOffset.Now;
        var signature = BuildSignature(triggeringEvent);
        string[] snapshot;

        lock (sync)
        {
            // A repeat of the same event signature within two seconds is skipped. Manual flushes
            // with no event are never suppressed.
            if (triggeringEvent is not null
                && string.Equals(signature, lastFlushSignature, StringComparison.Ordinal)
                && now - lastFlushUtc < TimeSpan.FromSeconds(2))
            {
                return null;
            }

            // The queue is copied under the lock so the file can be written outside it while other
            // threads keep emitting.
            snapshot = entries.ToArray();
            lastFlushSignature = signature;
            lastFlushUtc = now;
        }

        // A flush that finds another write in progress returns null at once rather than waiting.
        if (Interlocked.Exchange(ref isFlushing, 1) != 0)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(crashDirectory);
            var path = Path.Combine(
                crashDirectory,
                $"{now:yyyyMMdd_HHmmss_fff}_crash.log");

            // Append is false, so an existing file with the same millisecond-stamped name is
            // replaced.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            writer.WriteLine($"Timestamp: {now:O}");
            writer.WriteLine("Reason: " + reason);
            if (triggeringEvent is not null)
            {
                writer.WriteLine($"Level: {triggeringEvent.Level}");
                writer.WriteLine("Message: " + triggeringEvent.RenderMessage());
            }
            writer.WriteLine();
            writer.WriteLine("Buffered events:");
            writer.WriteLine(new string('-', 80));
            foreach (var entry in snapshot)
            {
                writer.WriteLine(entry);
                writer.WriteLine();
            }

            return path;
        }
        catch
        {
            return null;
        }
        finally
        {
            Interlocked.Exchange(ref isFlushing, 0);
        }
    }

    private void Enqueue(string entry)
    {
        lock (sync)
        {
            entries.Enqueue(entry);
            // Drops the oldest entries until the count is back at capacity.
            while (entries.Count > capacity)
            {
                entries.Dequeue();
            }
        }
    }

    private static string FormatLogEvent(LogEvent logEvent)
    {
        var builder = new StringBuilder();
        // The round-trip "O" format with invariant culture keeps timestamps independent of locale.
        // The exception's full text follows on a new line.
        builder.Append(logEvent.Timestamp.ToString("O", CultureInfo.InvariantCulture));
        builder.Append(" [");
        builder.Append(logEvent.Level);
        builder.Append("] ");
        builder.Append(logEvent.RenderMessage());

        if (logEvent.Exception is not null)
        {
            builder.AppendLine();
            builder.Append(logEvent.Exception);
        }

        return builder.ToString();
    }

    private static string BuildSignature(LogEvent? triggeringEvent)
    {
        if (triggeringEvent is null)
        {
            return "manual";
        }

        // The signature uses the template text rather than the rendered message, so the same
        // template with different arguments and the same exception type and message counts as a
        // duplicate.
        return string.Join(
            "|",
            triggeringEvent.Level,
            triggeringEvent.MessageTemplate.Text,
            triggeringEvent.Exception?.GetType().FullName ?? string.Empty,
            triggeringEvent.Exception?.Message ?? string.Empty);
    }
}
