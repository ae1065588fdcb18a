using Microsoft.Extensions.Logging;

namespace SytaRio.AI.Abstractions;

/// <summary>
/// Turns a measured free-VRAM figure into a <c>gpu_mem_limit</c> for a CUDA execution
/// provider. The GPU is usually also running the operating system and other applications, so
/// the cap takes only a conservative share of free memory rather than all of it.
/// </summary>
public static class GpuMemoryBudget
{
  /// <summary>
  /// Share of free VRAM a CUDA session may hold. The remainder stays visible to the driver for
  /// the desktop, other applications, and windows created after the model loads.
  /// </summary>
  private const double GpuMemLimitFraction = 0.85;

  /// <summary>
  /// The recommended <c>gpu_mem_limit</c> in bytes for a CUDA session, or <see langword="null"/>
  /// when free VRAM could not be measured.
  /// </summary>
  public static long? RecommendGpuMemLimitBytes(long? freeVramBytes)
  {
    // An unmeasured figure stays null rather than becoming a zero cap.
    if (freeVramBytes is null)
    {
      return null;
    }

    // The cast truncates toward zero. For example, 8,589,934,592 free bytes gives 7,301,444,403
    // bytes, and 0 free bytes gives a 0 limit.
    return (long)(freeVramBytes.Value * GpuMemLimitFraction);
  }
}
