/*
 * Creates ONNX Runtime sessions by building an ordered list of execution-provider steps and
 * handing it to OnnxProviderChainRunner along with the model path. The list is CUDA first,
 * DirectML only on Windows, then a CPU step that adds no provider. Before the list is built, the
 * native runtime is loaded once through a lazily computed directory that probes the app base
 * folder, its runtimes/win-x64/native subfolder and the assembly's folder. The CUDA step reads
 * free VRAM and caps the CUDA memory arena when a budget is recommended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SytaRio.AI.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.AI.OnnxGpu;

/// <summary>
/// GPU-capable <see cref="IOnnxSessionFactory"/> backed by Microsoft.ML.OnnxRuntime.
///
/// Provider priority chain:
///   1. CUDA   — NVIDIA GPUs
///   2. DML    — DirectX 12 GPUs (Windows only)
///   3. CPU    — always-available fallback
/// </summary>
public sealed class GpuOnnxSessionFactory : IOnnxSessionFactory, IOnnxRuntimeDiagnostics
{
    private readonly ILogger<GpuOnnxSessionFactory> _logger;
    /// <summary>
    /// Filled on the first CreateSession call rather than in the constructor;
    /// ExecutionAndPublication makes concurrent first callers share one native load.
    /// </summary>
    private readonly Lazy<string> _nativeDirectory;

    public GpuOnnxSessionFactory(ILogger<GpuOnnxSessionFactory> logger)
    {
        _logger = logger;
        _nativeDirectory = new Lazy<string>(
            InitializeNativeDirectory,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <inheritdoc/>
    public string RuntimeMode => "GPU";

    /// <inheritdoc/>
    public bool GpuCapable => true;

    /// <inheritdoc/>
    public string EnsureNativeRuntime(IEnumerable<string> candidateRoots) =>
        OnnxRuntimeNativeLoader.EnsureInitialized(candidateRoots, _logger);

    /// <inheritdoc/>
    public OnnxSessionCreationResult CreateSession(
        string modelPath,
        OnnxDeviceRequest deviceRequest,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(deviceRequest);
        ct.ThrowIfCancellationRequested();

        // Reading Value runs InitializeNativeDirectory only the first time; later calls reuse the
        // cached directory.
        var nativeDir = _nativeDirectory.Value;

        // List order is the priority the runner follows, and each lambda runs only when the runner
        // invokes that step, so the VRAM probe happens then, not here.
        var chain = new List<OnnxProviderStep>
        {
            // CUDA — NVIDIA GPU runtime
            new OnnxProviderStep(OnnxExecutionProviderKind.Cuda, options =>
                ConfigureCuda(options, deviceRequest)),
        };

        // DirectML — DX12 GPUs on Windows
        if (OperatingSystem.IsWindows())
        {
            chain.Add(new OnnxProviderStep(OnnxExecutionProviderKind.DirectMl, options =>
                options.AppendExecutionProvider_DML(deviceRequest.DeviceIndex)));
        }

        // CPU — always-available fallback
        chain.Add(new OnnxProviderStep(OnnxExecutionProviderKind.Cpu, _ => { }));

        return OnnxProviderChainRunner.Run(modelPath, deviceRequest, chain, nativeDir, _logger, ct);
    }

    private void ConfigureCuda(SessionOptions options, OnnxDeviceRequest deviceRequest)
    {
        var freeBytes = NvidiaVramProbe.TryGetFreeBytes(deviceRequest.DeviceIndex, _logger);
        // When no budget value comes back, only device_id is set and CUDA keeps its default arena
        // behavior.
        var gpuMemLimit = GpuMemoryBudget.RecommendGpuMemLimitBytes(freeBytes);

        var cudaOpts = new Dictionary<string, string>
        {
            ["device_id"] = deviceRequest.DeviceIndex.ToString(),
        };

        if (gpuMemLimit.HasValue)
        {
            cudaOpts["gpu_mem_limit"] = gpuMemLimit.Value.ToString();
            // Grows the arena by exactly the requested size instead of doubling, keeping
            // allocations closer to the gpu_mem_limit cap.
            cudaOpts["arena_extend_strategy"] = "kSameAsRequested";
        }

        using var providerOptions = new OrtCUDAProviderOptions();
        providerOptions.UpdateOptions(cudaOpts);
        options.AppendExecutionProvider_CUDA(providerOptions);

        _logger.LogInformation(
            "Configured CUDA provider. Device={DeviceIndex} FreeVramBytes={FreeVramBytes} GpuMemLimitBytes={GpuMemLimitBytes}",
            deviceRequest.DeviceIndex, freeBytes, gpuMemLimit);
    }

    /// <summary>
    /// Loads the native runtime and resolves the directory in one step.
    /// Checks the app base directory, its runtimes/win-x64/native folder and the assembly's directory.
    /// </summary>
    private string InitializeNativeDirectory()
    {
        // Case-insensitive set drops a root listed twice, such as an assembly folder equal to the
        // base directory.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"),
        };

        // Location can be empty, for example in single-file apps, so a blank result is not added
        // as a root.
        var asmDir = Path.GetDirectoryName(typeof(GpuOnnxSessionFactory).Assembly.Location);
        if (!string.IsNullOrWhiteSpace(asmDir))
            roots.Add(asmDir);

        return OnnxRuntimeNativeLoader.EnsureInitialized(roots, _logger);
    }
}
