namespace SytaRio.AI.Abstractions;

public interface IOnnxRuntimeDiagnostics
{
    string RuntimeMode { get; }
    bool GpuCapable { get; }
}

/// <summary>
/// Auto is this enum's default value.
/// </summary>
public enum OnnxAccelerationPreference
{
    Auto,
    Gpu,
    Cpu
}

/// <summary>
/// Cpu is this enum's default value.
/// </summary>
public enum OnnxExecutionProviderKind
{
    Cpu,
    Cuda,
    CoreMl,
    DirectMl
}
