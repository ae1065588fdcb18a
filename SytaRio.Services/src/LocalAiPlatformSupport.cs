using System;
using System.Linq;
using System.Runtime.InteropServices;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

/// <summary>
/// Reports whether the current host can use the in-process local AI runtime.
/// A host is supported when both the OS and CPU architecture are recognised
/// and at least one llama.cpp **and** one ONNX Runtime bundle in the manifest
/// matches it.
/// </summary>
public sealed class LocalAiPlatformSupport : ILocalAiPlatformSupport
{
    /// <summary>
    /// Support is decided once in the constructor; the result does not change for the life of the
    /// instance.
    /// </summary>
    private readonly bool _supported;
    private readonly string? _reason;

    public LocalAiPlatformSupport()
    {
        // Any other OS leaves this empty, which Evaluate reports as unsupported.
        Os = OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsLinux() ? "linux"
            : string.Empty;

        // Other architectures keep their lowercased enum name, for example "x86", so the reason
        // message can show it.
        Architecture = RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            var other => other.ToString().ToLowerInvariant()
        };

        var (supported, reason) = Evaluate(Os, Architecture);
        _supported = supported;
        _reason = reason;
    }

    public bool IsPlatformSupported => _supported;

    /// <summary>
    /// Installing is allowed exactly when the platform is supported; there is no separate check.
    /// </summary>
    public bool CanInstallLocalAi => _supported;

    public string? UnsupportedReason => _reason;

    public string Os { get; }

    public string Architecture { get; }

    private static (bool Supported, string? Reason) Evaluate(string os, string arch)
    {
        if (string.IsNullOrEmpty(os))
            return (false, "Local AI is only supported on Windows, Linux and macOS.");

        if (arch != "x64" && arch != "arm64")
            return (false, $"Local AI requires an x64 or arm64 CPU; this system reports '{arch}'.");

        // Manifest must contain at least one runtime per kind for this (os, arch)
        // pair, otherwise install would fail later. Treat that as "not supported"
        // here rather than letting the user click an Install button that can't
        // possibly succeed.
        var hasLlama = LocalAiRuntimeManifestCatalog.Llamas
            .Any(e => !e.IsLegacy && e.MatchesHost(os, arch));
        // Legacy bundles are ignored, so a host matched only by legacy entries is reported as
        // unsupported.
        var hasOnnx = LocalAiRuntimeManifestCatalog.OnnxRuntimes
            .Any(e => !e.IsLegacy && e.MatchesHost(os, arch));

        if (!hasLlama || !hasOnnx)
            return (false, $"No local AI runtime bundle is available for {os}/{arch}.");

        return (true, null);
    }
}
