using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Serilog;

namespace SytaRio.App.Avalonia.Services;

/// <summary>
/// Reveals a file in the platform file manager with the file ALREADY SELECTED (Explorer's
/// <c>/select,</c>, macOS Finder's <c>open -R</c>). Falls back to revealing the nearest existing
/// folder for a path whose file is gone, and to the platform launcher where no selecting reveal is
/// available.
/// </summary>
internal static class FileRevealer
{
    /// <summary>
    /// Returns true only when a file manager or launcher was started. It returns false for an empty
    /// path, when no folder exists, when there is no launcher, or on any exception.
    /// </summary>
    public static async Task<bool> RevealAsync(TopLevel? topLevel, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // A relative path is resolved against the process's current directory.
            var fullPath = Path.GetFullPath(path);

            // A directory path skips selection and is opened as a folder.
            if (File.Exists(fullPath) && TrySelectInFileManager(fullPath))
            {
                return true;
            }

            // For a deleted file, the nearest surviving ancestor folder is opened instead.
            var folder = Directory.Exists(fullPath) ? fullPath : NearestExistingFolder(fullPath);
            if (folder is null)
            {
                return false;
            }

            // Without a TopLevel or its Launcher, the folder cannot be opened, and the result is
            // false.
            return topLevel?.Launcher is { } launcher
                && await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not reveal {Path}.", path);
            return false;
        }
    }

    private static bool TrySelectInFileManager(string fullPath)
    {
        try
        {
            // Other platforms return false here and fall back to opening the containing folder.
            if (OperatingSystem.IsWindows())
            {
                // explorer.exe's exit code is unreliable (it exits non-zero even after a successful
                // reveal), so treat a started process as success and let the caller fall back to the
                // folder on a hard failure.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{fullPath}\"")
                {
                    UseShellExecute = true
                });
                return true;
            }

            if (OperatingSystem.IsMacOS())
            {
                // ArgumentList passes the path as a single argument, so spaces in it need no
                // quoting.
                Process.Start(new ProcessStartInfo("open")
                {
                    UseShellExecute = false,
                    ArgumentList = { "-R", fullPath }
                });
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not select {Path} in the file manager; falling back to its folder.", fullPath);
        }

        return false;
    }

    private static string? NearestExistingFolder(string fullPath)
    {
        // Walks up through the parent folders; GetDirectoryName returns null past the root, which
        // ends the loop.
        for (var current = Path.GetDirectoryName(fullPath); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current))
            {
                return current;
            }
        }

        return null;
    }
}
