namespace SytaRio.AI.Abstractions;

/// <summary>
/// What the caller asks of ONNX Runtime when it creates a session.
/// </summary>
public sealed record OnnxDeviceRequest
{
  /// <summary>
  /// The acceleration policy for the built-in ONNX deep-learning services.
  /// </summary>
  public OnnxAccelerationPreference Preference { get; init; } = OnnxAccelerationPreference.Auto;

  /// <summary>
  /// Zero-based GPU device index for device-explicit providers such as CUDA and DirectML.
  /// </summary>
  public int DeviceIndex { get; init; }

  /// <summary>The default request.</summary>
  public static OnnxDeviceRequest Default { get; } = new();
}

/// <summary>
/// The concrete compute device an ONNX session actually ended up on. This is coarser than
/// a provider kind because several kinds can report the same device kind.
/// </summary>
public enum OnnxDeviceKind
{
  /// <summary>No session has been measured yet, or the host could not determine the device.</summary>
  Unknown = 0,

  /// <summary>The session's hot path is running on the host central processing unit.</summary>
  Cpu = 1,

  /// <summary>The session's hot path is running on a hardware-accelerating device.</summary>
  Gpu = 2,
}

/// <summary>Small semantic helpers for provider kinds.</summary>
public static class OnnxExecutionProviderKindExtensions
{
  /// <summary>True when this provider is anything other than the CPU provider.</summary>
  public static bool IsAccelerated(this OnnxExecutionProviderKind kind) =>
    kind != OnnxExecutionProviderKind.Cpu;

  /// <summary>True when a session on this provider is reported as running on a GPU.</summary>
  public static bool ReportsAsGpu(this OnnxExecutionProviderKind kind) =>
    kind is OnnxExecutionProviderKind.Cuda or OnnxExecutionProviderKind.DirectMl;

  /// <summary>The provider's UI-facing name.</summary>
  public static string ToDisplayName(this OnnxExecutionProviderKind kind) => kind switch
  {
    OnnxExecutionProviderKind.Cuda => "CUDA",
    OnnxExecutionProviderKind.CoreMl => "CoreML",
    OnnxExecutionProviderKind.DirectMl => "DirectML",
    _ => "CPU",
  };
}
