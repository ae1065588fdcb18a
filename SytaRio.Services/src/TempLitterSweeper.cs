using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SytaRio.Services;

/// <summary>
/// Removes the temporary artifacts SytaRio itself scatters across the
/// system temp directory, so a crash or a SIGKILL mid-operation cannot leave
/// them behind indefinitely.
/// </summary>
public static class TempLitterSweeper
{
    /// <summary>
    /// A single unique temp name that embeds <c>-pid{pid}-</c> for orphan
    /// detection. The pid is the last run of ASCII digits before the GUID, so
    /// <see cref="OwnerOf"/> can attribute any name this produces.
    /// </summary>
    public static string NameFor(string prefix, string extension = "")
    {
        // The prefix must end with '-' so that the name holds "-pid" for OwnerTail to match;
        // "SytaRio-archive-view-" gives "SytaRio-archive-view-pid42-<32 hex>".
        return prefix
            + "pid" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")
            + extension;
    }

    /// <summary>The pid embedded by <see cref="NameFor"/>, or null if absent.</summary>
    public static int? OwnerOf(string name)
    {
        Match match = OwnerTail.Match(name);
        if (!match.Success)
        {
            return null;
        }
        // Up to ten digits can exceed int range, e.g. 9999999999; TryParse then fails and the name
        // counts as unowned, so it is never swept.
        return int.TryParse(
            match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
            ? pid : null;
    }

    public static bool ProcessIsAlive(int processId)
    {
        // Zero and negative ids can never name a live run, so they count as dead.
        if (processId <= 0)
        {
            return false;
        }
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return true;
        }
    }

    public static TempLitterSweepReport Sweep(string tempRoot)
    {
        return Sweep(tempRoot, ProcessIsAlive);
    }

    public static TempLitterSweepReport Sweep(string tempRoot, Func<int, bool> isAlive)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tempRoot);
        ArgumentNullException.ThrowIfNull(isAlive);
        var report = new TempLitterSweepReport();
        if (!Directory.Exists(tempRoot))
        {
            return report;
        }

        // Files and folders are matched by separate pattern lists because each enumeration returns
        // only one kind of entry.
        foreach (string pattern in FilePatterns)
        {
            foreach (string path in EnumerateSafely(() => Directory.EnumerateFiles(tempRoot, pattern)))
            {
                RemoveIfOrphaned(path, isAlive, report);
            }
        }
        foreach (string pattern in DirectoryPatterns)
        {
            foreach (string path in EnumerateSafely(() => Directory.EnumerateDirectories(tempRoot, pattern)))
            {
                RemoveIfOrphaned(path, isAlive, report);
            }
        }
        return report;
    }

    private static void RemoveIfOrphaned(string path, Func<int, bool> isAlive, TempLitterSweepReport report)
    {
        int? owner = OwnerOf(Path.GetFileName(path));
        // Names without an owner, or whose owner still runs, are left alone.
        if (owner is null || isAlive(owner.Value))
        {
            return;
        }
        try
        {
            // The folder check comes first so that a folder is never treated as a file.
            FileSystemInfo entry = Directory.Exists(path)
                ? new DirectoryInfo(path)
                : new FileInfo(path);
            // Links are not removed, so a sweep never reaches through one to its target.
            if (!entry.Exists || entry.LinkTarget is not null)
            {
                return;
            }
            if (entry is DirectoryInfo directory)
            {
                // Size is summed before deletion, since nothing is left to measure afterwards;
                // reparse points are skipped so bytes behind links are not counted.
                long size = 0;
                foreach (FileInfo file in directory.EnumerateFiles("*", WithoutFollowingLinks))
                {
                    size += file.Length;
                }
                Directory.Delete(path, recursive: true);
                report.DirectoriesRemoved++;
                report.BytesFreed += size;
            }
            else
            {
                long size = ((FileInfo)entry).Length;
                File.Delete(path);
                report.FilesRemoved++;
                report.BytesFreed += size;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or denied entry is counted and the sweep goes on with the rest.
            report.Skipped++;
        }
    }

    private static IEnumerable<string> EnumerateSafely(Func<IEnumerable<string>> enumerate)
    {
        // Results are copied into a list because lazy enumeration can throw while iterating,
        // outside the caller's reach; a failure keeps whatever was gathered before it.
        var collected = new List<string>();
        try
        {
            foreach (string entry in enumerate())
            {
                collected.Add(entry);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A vanished or unreadable temp root must not abort app start-up.
        }
        return collected;
    }

    private static readonly string[] FilePatterns =
    {
        "SytaRio-Upscale-canvas-*.tmp",
        "SytaRio-Upscale-accum-*.tmp",
        "SytaRio-*.download",
        "sytario-deconv-*.onnx",
        "ic-exiftool-*.args",
        "onnx-inspect-*",
    };

    private static readonly string[] DirectoryPatterns =
    {
        "SytaRio-video-attribution-*",
        "SytaRio-archive-view-*",
    };

    /// <summary>
    /// The owning pid is always the final digit run before the 32-hex GUID;
    /// anchoring on the fixed-length tail keeps a note or archive that merely
    /// contains the segment from being swept as an orphan.
    /// </summary>
    private static readonly Regex OwnerTail = new(
        @"-pid(\d{1,10})-[0-9a-f]{32}(?:\.[A-Za-z0-9.]+)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly EnumerationOptions WithoutFollowingLinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
    };
}

public sealed class TempLitterSweepReport
{
    public int FilesRemoved { get; internal set; }
    public int DirectoriesRemoved { get; internal set; }
    public long BytesFreed { get; internal set; }
    public int Skipped { get; internal set; }
    /// <summary>
    /// Skipped entries and bytes alone do not count as removal.
    /// </summary>
    public bool RemovedAnything => FilesRemoved > 0 || DirectoriesRemoved > 0;
}
