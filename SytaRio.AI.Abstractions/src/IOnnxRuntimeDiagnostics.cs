/*
 * Declares a diagnostics contract reporting runtime mode and GPU capability, plus an acceleration
 * preference.
 */
namespace SytaRio.AI.Abstractions;

public interface IOnnxRuntimeDiagnostics
{
    string RuntimeMode { get; }
    bool GpuCapable { get; }
}

public enum OnnxAccelerationPreference
{
    Auto,
    Gpu,
    Cpu
}
