/*
 * Owns one lazily created LibVLC instance and hands out media players built on it. On non-Windows
 * systems, the static constructor first routes native loading of libvlc and libvlccore to
 * platform-specific file names and sets VLC_PLUGIN_PATH from known directories. Both steps
 * therefore run before this type creates any LibVLC. GetLibVlc creates the instance under a lock
 * and remembers a failure, and Dispose releases the instance.
 */
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SytaRio.App.Avalonia.Services;

public sealed class LibVlcRuntimeService : IDisposable
{
    private readonly ILogger<LibVlcRuntimeService> _logger;
    /// <summary>
    /// Guards _libVlc and _initializationFailure between GetLibVlc and Dispose.
    /// </summary>
    private readonly Lock _sync = new();
    private LibVLC? _libVlc;
    /// <summary>
    /// Once this is set, every later GetLibVlc call throws again, wrapping it, without retrying
    /// initialization.
    /// </summary>
    private Exception? _initializationFailure;

    static LibVlcRuntimeService()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, ResolveNativeLibrary);
        }
        catch (InvalidOperationException)
        {
            // The resolver was already assigned by another LibVLCSharp consumer in this process.
        }

        TryConfigureVlcPluginPath();
    }

    public LibVlcRuntimeService(ILogger<LibVlcRuntimeService> logger)
    {
        _logger = logger;
    }

    private static nint ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Candidates are tried in order, so the unversioned name wins; for example, libvlc.so is
        // tried before libvlc.so.5.
        foreach (var candidateName in GetNativeCandidates(libraryName))
        {
            if (NativeLibrary.TryLoad(candidateName, out var handle))
            {
                return handle;
            }
        }

        // Returning zero lets the runtime fall back to its default probing, which also happens for
        // library names with no candidates.
        return IntPtr.Zero;
    }

    private static string[] GetNativeCandidates(string libraryName)
    {
        if (OperatingSystem.IsMacOS())
        {
            return libraryName switch
            {
                "libvlc" => ["libvlc.dylib", "libvlc.5.dylib"],
                "libvlccore" => ["libvlccore.dylib", "libvlccore.9.dylib"],
                _ => []
            };
        }

        return libraryName switch
        {
            "libvlc" => ["libvlc.so", "libvlc.so.5"],
            "libvlccore" => ["libvlccore.so", "libvlccore.so.9"],
            _ => []
        };
    }

    private static void TryConfigureVlcPluginPath()
    {
        // A plugin path already set in the environment is kept as it is.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VLC_PLUGIN_PATH")))
        {
            return;
        }

        foreach (var pluginRoot in new[]
        {
            "/usr/lib/x86_64-linux-gnu/vlc/plugins",
            "/usr/lib/aarch64-linux-gnu/vlc/plugins",
            "/usr/lib/vlc/plugins",
            "/usr/lib64/vlc/plugins",
            "/usr/local/lib/vlc/plugins"
        })
        {
            if (!Directory.Exists(pluginRoot))
            {
                continue;
            }

            // Only the first existing directory is used; if none exists, the variable stays unset.
            Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", pluginRoot);
            return;
        }
    }

    public MediaPlayer CreateMediaPlayer()
    {
        // Each call returns a new player that shares the single LibVLC instance, and it can throw
        // the same InvalidOperationException as GetLibVlc.
        return new MediaPlayer(GetLibVlc());
    }

    public LibVLC GetLibVlc()
    {
        lock (_sync)
        {
            if (_libVlc is not null)
            {
                return _libVlc;
            }

            if (_initializationFailure is not null)
            {
                throw new InvalidOperationException("VLC runtime could not be initialized.", _initializationFailure);
            }

            try
            {
                LibVLCSharp.Shared.Core.Initialize();
                _libVlc = new LibVLC("--quiet", "--no-video-title-show", "--no-osd");
                _logger.LogInformation("Embedded VLC playback runtime initialized successfully.");
                return _libVlc;
            }
            catch (Exception ex)
            {
                _initializationFailure = ex;
                _logger.LogError(ex, "Failed to initialize the embedded VLC playback runtime.");
                throw new InvalidOperationException("VLC runtime could not be initialized.", ex);
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Clearing the field means a later GetLibVlc call creates a fresh instance, since no
            // failure was recorded after a successful start.
            _libVlc?.Dispose();
            _libVlc = null;
        }
    }
}
