/*
 * Locates a custom ONNX Runtime native library under caller-supplied directories and makes the
 * managed ONNX Runtime bindings use it. EnsureInitialized runs under one lock. It registers a
 * DllImport resolver on the InferenceSession assembly, searches the roots for the platform's
 * library file, prepends its folder to PATH on Windows, preloads CUDA, cuDNN and DirectML
 * dependencies found under the same roots, then loads the library. The resolver later serves the
 * onnxruntime import from the stored path. Each successful load here is cached by path, so later
 * requests reuse the handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.AI.Abstractions;

public static class OnnxRuntimeNativeLoader
{
    private const string OnnxImportName = "onnxruntime";
    private const string WindowsLibraryFileName = "onnxruntime.dll";
    /// <summary>
    /// Serializes EnsureInitialized so that resolution, PATH changes and preloading run one call at
    /// a time; the resolver callback reads the static state without taking it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Handles of every native library loaded here, keyed by path with case-insensitive comparison,
    /// shared by the main library and the preloaded dependencies.
    /// </summary>
    private static readonly ConcurrentDictionary<string, nint> LoadedLibraries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Logger of the first EnsureInitialized call, kept for the resolver callback, which receives
    /// no logger of its own.
    /// </summary>
    private static ILogger? _bootstrapLogger;
    private static bool _resolverRegistered;
    private static string? _nativeDirectory;
    /// <summary>
    /// Set only when a library file is found; EnsureInitialized returns its directory and the
    /// resolver loads this path.
    /// </summary>
    private static string? _nativeLibraryPath;

    /// <summary>
    /// Main library name patterns per OS; on Linux the exact unversioned name is tried before files
    /// with version suffixes.
    /// </summary>
    private static string[] SearchPatterns
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return [WindowsLibraryFileName];
            }

            if (OperatingSystem.IsMacOS())
            {
                return ["libonnxruntime*.dylib"];
            }

            return ["libonnxruntime.so", "libonnxruntime.so.*"];
        }
    }

    /// <summary>
    /// Returns the folder of the configured native library, or null when no root holds one; nothing
    /// is cached in that case, so a later call searches again.
    /// </summary>
    public static string? EnsureInitialized(IEnumerable<string> candidateRoots, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(candidateRoots);
        ArgumentNullException.ThrowIfNull(logger);

        lock (Sync)
        {
            // Only the first logger is kept for the resolver; later callers' loggers serve just
            // their own call.
            _bootstrapLogger ??= logger;
            // Blank roots are dropped, and duplicates differing only in case are removed while
            // keeping first-seen order, which sets search priority. E.g. [" C:\ort ", "c:\ORT",
            // ""] becomes ["C:\ort"].
            var roots = candidateRoots
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Select(root => root.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            logger.LogInformation(
                "Initializing ONNX Runtime native loader. Os={Os} CandidateRoots={CandidateRoots}",
                RuntimeInformation.RuntimeIdentifier,
                roots.Length == 0 ? "<none>" : string.Join(" | ", roots));

            // Registered before the cache check, so the resolver is in place even when no library
            // is found; it then returns zero and default probing applies.
            RegisterResolverIfNeeded(logger);

            // A previously found file that still exists short-circuits the search; if it was
            // deleted, the roots are searched again.
            if (!string.IsNullOrWhiteSpace(_nativeLibraryPath) && File.Exists(_nativeLibraryPath))
            {
                logger.LogInformation("ONNX Runtime native loader already configured. NativeLibrary={NativeLibrary}", _nativeLibraryPath);
                return _nativeDirectory;
            }

            _nativeLibraryPath = ResolveNativeLibraryPath(roots, logger);
            if (string.IsNullOrWhiteSpace(_nativeLibraryPath))
            {
                logger.LogWarning("No custom ONNX Runtime native library was found in the candidate roots. Default probing will be used.");
                return null;
            }

            _nativeDirectory = Path.GetDirectoryName(_nativeLibraryPath);
            // PATH is changed only on Windows, so that DLLs beside the main library can be found
            // when it loads its own dependencies.
            if (OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(_nativeDirectory))
            {
                PrependProcessPath(_nativeDirectory!, logger);
            }

            // Dependencies are loaded before the main library so they are already in the process
            // when it binds to them.
            PreloadAcceleratorDependencies(roots, logger);

            // A load failure is only logged; the directory is still returned, and the resolver
            // retries the same path when the import is resolved.
            var nativeHandle = TryLoadNativeLibrary(_nativeLibraryPath!, logger);
            if (nativeHandle == nint.Zero)
            {
                logger.LogWarning("ONNX Runtime native library was found at {LibraryPath} but could not be loaded explicitly.", _nativeLibraryPath);
            }
            else
            {
                logger.LogInformation("ONNX Runtime native library loaded from {LibraryPath}. Handle=0x{Handle}", _nativeLibraryPath, nativeHandle.ToString("X"));
            }

            return _nativeDirectory;
        }
    }

    private static void RegisterResolverIfNeeded(ILogger logger)
    {
        // The flag is also set when registration throws, because the runtime accepts one resolver
        // per assembly and a second attempt would fail the same way.
        if (_resolverRegistered)
        {
            return;
        }

        try
        {
            NativeLibrary.SetDllImportResolver(typeof(InferenceSession).Assembly, ResolveNativeLibraryImport);
            _resolverRegistered = true;
            logger.LogInformation("Registered ONNX Runtime DllImport resolver for {AssemblyName}.", typeof(InferenceSession).Assembly.GetName().Name);
        }
        catch (InvalidOperationException ex)
        {
            _resolverRegistered = true;
            logger.LogDebug(ex, "ONNX Runtime native library resolver was already registered.");
        }
    }

    private static nint ResolveNativeLibraryImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero for any other name, or when no path is configured or loading fails, lets
        // the runtime fall back to its default probing.
        if (!string.Equals(libraryName, OnnxImportName, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(libraryName, WindowsLibraryFileName, StringComparison.OrdinalIgnoreCase))
        {
            return nint.Zero;
        }

        // Read without the lock; an import resolved before EnsureInitialized has found a file gets
        // zero.
        var libraryPath = _nativeLibraryPath;
        if (string.IsNullOrWhiteSpace(libraryPath))
        {
            _bootstrapLogger?.LogWarning(
                "ONNX Runtime DllImport resolver was invoked for {LibraryName}, but no custom native library is configured yet.",
                libraryName);
            return nint.Zero;
        }

        var handle = TryLoadNativeLibrary(libraryPath, _bootstrapLogger);
        if (handle == nint.Zero)
        {
            _bootstrapLogger?.LogWarning(
                "ONNX Runtime DllImport resolver failed to load {LibraryName} from {LibraryPath}.",
                libraryName,
                libraryPath);
        }

        return handle;
    }

    private static nint TryLoadNativeLibrary(string libraryPath, ILogger? logger)
    {
        // Existence is checked before the cache, so a deleted file yields zero even when a handle
        // is still cached for its path.
        if (!File.Exists(libraryPath))
        {
            logger?.LogWarning("ONNX Runtime native library was not found at {LibraryPath}.", libraryPath);
            return nint.Zero;
        }

        if (LoadedLibraries.TryGetValue(libraryPath, out var existingHandle))
        {
            return existingHandle;
        }

        try
        {
            // NativeLibrary.Load throws on failure; the exception is logged and mapped to zero, so
            // callers only need to check the handle.
            var handle = NativeLibrary.Load(libraryPath);
            LoadedLibraries.TryAdd(libraryPath, handle);
            return handle;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to load ONNX Runtime native library from {LibraryPath}.", libraryPath);
            return nint.Zero;
        }
    }

    /// <summary>
    /// Wildcard names of GPU runtime libraries to preload; Windows adds DirectML, and every other
    /// OS uses .so names.
    /// </summary>
    internal static string[] AcceleratorDependencyPatterns
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return
                [
                    // CUDA runtime
                    "cudart64_*.dll",
                    "cublasLt64_*.dll",
                    "cublas64_*.dll",
                    "cufft64_*.dll",
                    // cuDNN
                    "cudnn64_*.dll",
                    "cudnn_*64_*.dll",
                    // DirectML
                    "DirectML.dll"
                ];
            }

            return
            [
                "libcudart.so*",
                "libcublasLt.so*",
                "libcublas.so*",
                "libcufft.so*",
                "libcudnn.so*",
                "libcudnn_*.so*"
            ];
        }
    }

    /// <summary>
    /// Walks the candidate roots and explicitly LoadLibrary's CUDA / DirectML / cuDNN
    /// dependencies so that ORT's GPU execution provider DLLs can wire up at session
    /// creation time, without depending on user PATH or CWD.
    /// </summary>
    private static void PreloadAcceleratorDependencies(IReadOnlyList<string> candidateRoots, ILogger logger)
    {
        // Counts only libraries newly loaded by this call, for the summary log line.
        var loaded = 0;
        foreach (var pattern in AcceleratorDependencyPatterns)
        {
            // For each pattern, roots are tried in order; the first root with any match supplies
            // that pattern's files and later roots are skipped, even when some of those files
            // failed to load.
            foreach (var root in candidateRoots)
            {
                IEnumerable<string> matches;
                try
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    // Recursive search; a directory that cannot be read throws here, and only that
                    // root is skipped for this pattern.
                    matches = Directory.GetFiles(root, pattern, SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Failed while scanning {Root} for accelerator dependency {Pattern}.", root, pattern);
                    continue;
                }

                // Shortest paths load first, so shallower copies come before nested ones; paths
                // already loaded are skipped.
                foreach (var path in matches.OrderBy(path => path.Length))
                {
                    if (LoadedLibraries.ContainsKey(path))
                    {
                        continue;
                    }

                    if (NativeLibrary.TryLoad(path, out var handle) && handle != nint.Zero)
                    {
                        LoadedLibraries.TryAdd(path, handle);
                        loaded++;
                        logger.LogDebug("Preloaded accelerator dependency {LibraryPath}.", path);
                    }
                    else
                    {
                        logger.LogWarning("Found accelerator dependency {LibraryPath} but could not load it.", path);
                    }
                }

                if (matches.Any())
                {
                    break;
                }
            }
        }

        if (loaded > 0)
        {
            logger.LogInformation("Preloaded {Count} accelerator dependency librar(ies).", loaded);
        }
    }

    private static void PrependProcessPath(string nativeDirectory, ILogger logger)
    {
        // Normalized to a full path so the duplicate check compares like with like; existing
        // entries are trimmed and compared case-insensitively.
        var fullPath = Path.GetFullPath(nativeDirectory);
        var existing = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var parts = existing.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // E.g. PATH "C:\a;C:\b" with folder C:\ort gives "C:\ort;C:\a;C:\b"; an empty PATH becomes
        // just the folder.
        var updated = string.IsNullOrWhiteSpace(existing)
            ? fullPath
            : $"{fullPath}{Path.PathSeparator}{existing}";

        // Changes only the current process's environment.
        Environment.SetEnvironmentVariable("PATH", updated);
        logger.LogInformation("Prepended ONNX Runtime native directory to PATH: {NativeDirectory}", fullPath);
    }

    /// <summary>
    /// Picks the first match by root order, then pattern order, then shortest path; a root that
    /// throws while scanning is logged and the next root is tried. E.g. with libonnxruntime.so.1 at
    /// the root and libonnxruntime.so in a deep folder, the unversioned file still wins because its
    /// pattern comes first.
    /// </summary>
    private static string? ResolveNativeLibraryPath(IEnumerable<string> candidateRoots, ILogger logger)
    {
        foreach (var candidateRoot in candidateRoots)
        {
            try
            {
                var fullRoot = Path.GetFullPath(candidateRoot);
                if (!Directory.Exists(fullRoot))
                {
                    continue;
                }

                foreach (var pattern in SearchPatterns)
                {
                    var candidate = Directory.EnumerateFiles(fullRoot, pattern, SearchOption.AllDirectories)
                        .OrderBy(path => path.Length)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        logger.LogInformation("Found ONNX Runtime native library candidate at {LibraryPath}.", candidate);
                        return candidate;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed while scanning ONNX Runtime candidate root {CandidateRoot}.", candidateRoot);
            }
        }

        return null;
    }
}
