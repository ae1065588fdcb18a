using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SytaRio.AI.Abstractions;

/// <summary>
/// Reads the free VRAM of an NVIDIA GPU by querying <c>nvidia-smi</c>. Free memory is the
/// per-device figure over the whole adapter; it is not necessarily the free memory in the
/// calling process.
/// </summary>
public static class NvidiaVramProbe
{
  /// <summary>
  /// Free VRAM of the NVIDIA adapter at <paramref name="deviceIndex"/>, in bytes, or
  /// <see langword="null"/> when it could not be determined. Every failure mode — the tool is
  /// missing, times out, exits non-zero, or prints something unparsable — is indistinguishable
  /// from "can't tell".
  /// </summary>
  public static long? TryGetFreeBytes(int deviceIndex, ILogger logger)
  {
    // Every failure, including the tool not being installed, ends in null; only the catch below
    // logs, and only at debug level.
    try
    {
      string executable = OperatingSystem.IsWindows() ? "nvidia-smi.exe" : "nvidia-smi";
      using Process process = new()
      {
        StartInfo = new ProcessStartInfo(
          executable,
          $"--query-gpu=memory.free --format=csv,noheader,nounits -i {deviceIndex}")
        {
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true,
        },
      };
      if (!process.Start())
      {
        return null;
      }
      // Stdout is read to the end before waiting so the child cannot stall on a full output pipe.
      // ReadToEnd returns only once the tool closes stdout, so the 3000 ms limit starts after
      // that.
      string output = process.StandardOutput.ReadToEnd();
      if (!process.WaitForExit(3000))
      {
        // The whole process tree is killed so a hung query does not linger, and the result counts
        // as unknown.
        TryKill(process);
        return null;
      }
      if (process.ExitCode != 0)
      {
        return null;
      }
      // With nounits the tool prints one MiB figure. Trimming drops the trailing newline, and a
      // negative figure is treated as unreadable.
      if (!long.TryParse(output.AsSpan().Trim(), out long freeMib) || freeMib < 0)
      {
        return null;
      }
      // Converts MiB to bytes, for example 8192 MiB gives 8,589,934,592 bytes.
      return freeMib * 1024L * 1024L;
    }
    catch (Exception ex)
    {
      logger.LogDebug(ex, "nvidia-smi free-VRAM query failed for device {DeviceIndex}.", deviceIndex);
      return null;
    }
  }

  private static void TryKill(Process process)
  {
    try
    {
      process.Kill(entireProcessTree: true);
    }
    catch
    {
      // Already exited, or nothing to do.
    }
  }
}
