/*
 * Builds ONNX Runtime inference sessions for a model file on disk. On macOS it tries the CoreML
 * execution provider first; on other systems, or when CoreML setup throws, it uses the default CPU
 * provider. The native runtime location is resolved once and lazily, on the first CreateSession
 * call, by passing the application base directory and this assembly's directory to
 * OnnxRuntimeNativeLoader. Each result carries the session, a provider label, the resolved native
 * directory and one attempt record for the provider that succeeded.
 */
using System.Runtime.InteropServices;
using SytaRio.AI.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.AI.OnnxCpu;

/// <summary>
/// Creates ONNX inference sessions targeting CPU (with optional CoreML acceleration on macOS).
/// </summary>
public sealed class CpuOnnxSessionFactory : IOnnxSessionFactory, IOnnxRuntimeDiagnostics
{
    private readonly ILogger<CpuOnnxSessionFactory> _logger;
    private readonly Lazy<string?> _nativeDirectory;

    public CpuOnnxSessionFactory(ILogger<CpuOnnxSessionFactory> logger)
    {
        _logger = logger;
        // ExecutionAndPublication runs the loader at most once even when several threads create
        // sessions at the same time. Later calls reuse the cached directory, including a null
        // result.
        _nativeDirectory = new Lazy<string?>(InitializeNativeDirectory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string RuntimeMode => "CPU";
    public bool GpuCapable => false;

    public string? EnsureNativeRuntime(IEnumerable<string?> candidateRoots) =>
        OnnxRuntimeNativeLoader.EnsureInitialized(candidateRoots, _logger);

    private string? InitializeNativeDirectory()
    {
        // The case-insensitive set drops the assembly directory when it matches the base
        // directory, so the same root is not probed twice.
        var candidateRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AppContext.BaseDirectory
        };

        var assemblyDirectory = Path.GetDirectoryName(typeof(CpuOnnxSessionFactory).Assembly.Location);
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            candidateRoots.Add(assemblyDirectory);

        return OnnxRuntimeNativeLoader.EnsureInitialized(candidateRoots, _logger);
    }

    public OnnxSessionCreationResult CreateSession(string modelPath, OnnxDeviceRequest deviceRequest, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        ct.ThrowIfCancellationRequested();

        if (!File.Exists(modelPath))
            throw new FileNotFoundException($"The ONNX model file was not found: '{modelPath}'.", modelPath);

        // Reading the lazy value before any session is built makes native initialization run ahead
        // of InferenceSession construction.
        var nativeDir = _nativeDirectory.Value;

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                using var coreMlOptions = CreateSessionOptions();
                coreMlOptions.AppendExecutionProvider("CoreML");
                var coreMlSession = new InferenceSession(modelPath, coreMlOptions);
                _logger.LogInformation("Created ONNX session with CoreML provider. ModelPath={ModelPath}", modelPath);
                return new OnnxSessionCreationResult(coreMlSession, "CoreML", false, nativeDir,
                    [new OnnxProviderAttempt(OnnxExecutionProviderKind.CoreMl, Succeeded: true, FailureReason: null)]);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the InferenceSession constructor, is logged
                // and swallowed so the CPU path below still runs. The failed CoreML attempt is not
                // recorded in the returned result.
                _logger.LogWarning(ex, "CoreML provider unavailable for {ModelPath}. Falling back to CPU.", modelPath);
            }
        }

        using var cpuOptions = CreateSessionOptions();
        var cpuSession = new InferenceSession(modelPath, cpuOptions);
        _logger.LogInformation("Created ONNX session with CPU provider. ModelPath={ModelPath}", modelPath);
        return new OnnxSessionCreationResult(cpuSession, "CPU", false, nativeDir,
            [new OnnxProviderAttempt(OnnxExecutionProviderKind.Cpu, Succeeded: true, FailureReason: null)]);
    }

    private static SessionOptions CreateSessionOptions() => new()
    {
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        EnableMemoryPattern = true,
        EnableCpuMemArena = true,
        LogId = "visual-intelligence-cpu"
    };
}
