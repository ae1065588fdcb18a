namespace SytaRio.AI.Abstractions;

/// <summary>
/// The execution provider ONNX Runtime bound a session to.
/// </summary>
public enum OnnxExecutionProviderKind
{
  /// <summary>
  /// The ONNX Runtime CPU provider.
  /// </summary>
  Cpu = 0,

  /// <summary>
  /// The CUDA execution provider.
  /// </summary>
  Cuda = 1,

  /// <summary>
  /// The CoreML execution provider.
  /// </summary>
  CoreMl = 2,

  /// <summary>
  /// The DirectML execution provider.
  /// </summary>
  DirectMl = 3,
}
