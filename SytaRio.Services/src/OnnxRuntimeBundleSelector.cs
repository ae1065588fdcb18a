using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>Result of bundle selection: the entry plus whether it is the GPU build and why.</summary>
internal sealed record OnnxBundleSelection(
   RuntimeManifestEntry Entry,
   bool GpuSelected,
   string Reason);

/// <summary>
/// Selects the ONNX Runtime bundle for a host, applying hardware-aware preferences:
/// CUDA when the host has an NVIDIA GPU, a compatible driver and the CUDA libraries (either
/// shipped as bundle companions or found locally). DirectML on Windows GPUs otherwise, CPU
/// as the final fallback. A CUDA bundle that would fall back to CPU anyway is never chosen.
/// </summary>
internal static class OnnxRuntimeBundleSelector
{
   /// <summary>
   /// Driver-reported runtime families that can host the CUDA 12 runtime. An empty family
   /// is not rejected; any other family outside this set is.
   /// </summary>
   private static readonly HashSet<string> Cuda12CapableFamilies = new(StringComparer.OrdinalIgnoreCase)
   {
      "cuda",
      "cuda12",
      "cuda13",
      "cuda12-compatible-unknown"
   };

   /// <summary>
   /// Order is CUDA, then DirectML, then CPU. Throws when the catalog has no non-legacy entry for
   /// os/arch.
   /// </summary>
   public static OnnxBundleSelection Select(
      SystemRuntimeInfo runtime,
      string os,
      string arch,
      Func<RuntimeManifestEntry, OnnxCudaDependencyStatus> probeCudaDependencies,
      IEnumerable<RuntimeManifestEntry>? catalog = null)
   {
      ArgumentNullException.ThrowIfNull(runtime);
      ArgumentNullException.ThrowIfNull(probeCudaDependencies);

      var onnxEntries = (catalog ?? LocalAiRuntimeManifestCatalog.OnnxRuntimes)
         .Where(entry => !entry.IsLegacy && entry.MatchesHost(os, arch))
         .ToList();
      if (onnxEntries.Count == 0)
         throw new InvalidOperationException($"No ONNX Runtime bundle is available for {os}/{arch}.");

      // With no "cpu" backend entry, the first matching entry becomes the fallback, while
      // GpuSelected is still reported false.
      RuntimeManifestEntry cpuEntry = onnxEntries.FirstOrDefault(entry => IsBackend(entry, "cpu"))
         ?? onnxEntries[0];
      RuntimeManifestEntry? gpuEntry = onnxEntries.FirstOrDefault(entry => IsBackend(entry, "gpu"));
      RuntimeManifestEntry? directMlEntry = onnxEntries.FirstOrDefault(entry => IsBackend(entry, "directml"));

      AccelerationOutcome cuda = TrySelectCuda(runtime, arch, gpuEntry, probeCudaDependencies);
      // gpuEntry is non-null here because TrySelectCuda rejects a null entry first.
      if (cuda.Selected)
         return new OnnxBundleSelection(gpuEntry!, true, cuda.Reason);

      AccelerationOutcome directMl = TrySelectDirectMl(runtime, os, directMlEntry);
      if (directMl.Selected)
         return new OnnxBundleSelection(directMlEntry!, true, directMl.Reason);

      // Both rejection reasons are joined, e.g. "no NVIDIA GPU was detected; DirectML is
      // Windows-only".
      return new OnnxBundleSelection(cpuEntry, false, $"{cuda.Reason}; {directMl.Reason}");
   }

   private static AccelerationOutcome TrySelectCuda(
      SystemRuntimeInfo runtime,
      string arch,
      RuntimeManifestEntry? gpuEntry,
      Func<RuntimeManifestEntry, OnnxCudaDependencyStatus> probeCudaDependencies)
   {
      if (gpuEntry is null)
         return new(false, "no CUDA bundle exists for this platform");
      if (!string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase))
         return new(false, "CUDA is x64-only (host is " + arch + ")");

      if (!HasNvidiaGpu(runtime))
         return new(false, "no NVIDIA GPU was detected");
      if (!runtime.Cuda.Available)
         return new(false, "no CUDA driver was detected");
      // A null family is treated as empty and therefore not rejected.
      string compatibleFamily = runtime.Cuda.CompatibleRuntimeFamily ?? string.Empty;
      if (compatibleFamily.Length > 0 && !Cuda12CapableFamilies.Contains(compatibleFamily))
      {
         return new(false, $"the NVIDIA driver reports '{compatibleFamily}', which cannot host the CUDA 12 runtime this ONNX Runtime build needs");
      }

      // Companions mean another verified bundle ships the runtime, so no local probe
      // is needed.
      if (gpuEntry.Companions.Count > 0)
         return new(true, "CUDA dependencies ship with the bundle");

      // The probe runs only after every cheaper check passes, and at most once per selection.
      OnnxCudaDependencyStatus dependencies = probeCudaDependencies(gpuEntry);
      if (!dependencies.Satisfied)
         return new(false, "the CUDA bundle would fall back to CPU anyway - " + dependencies.Summary);

      return new(true, dependencies.Summary);
   }

   private static AccelerationOutcome TrySelectDirectMl(
      SystemRuntimeInfo runtime,
      string os,
      RuntimeManifestEntry? directMlEntry)
   {
      if (directMlEntry is null)
         return new(false, "no DirectML bundle exists for this platform");
      if (!string.Equals(os, "windows", StringComparison.OrdinalIgnoreCase))
         return new(false, "DirectML is Windows-only");
      // Any GPU vendor qualifies; only the first listed GPU is named in the reason.
      if (runtime.Gpus.Count == 0)
         return new(false, "no GPU was detected");

      GpuRuntimeInfo gpu = runtime.Gpus[0];
      return new(true, "DirectML available via " + gpu.Vendor + " " + gpu.Name);
   }

   private static bool IsBackend(RuntimeManifestEntry entry, string backend)
      => string.Equals(entry.Backend, backend, StringComparison.OrdinalIgnoreCase);

   /// <summary>
   /// When no GPUs were enumerated but a CUDA driver is present, the host is treated as having an
   /// NVIDIA GPU.
   /// </summary>
   private static bool HasNvidiaGpu(SystemRuntimeInfo runtime)
      => runtime.Gpus.Any(gpu => string.Equals(gpu.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase))
         || (runtime.Gpus.Count == 0 && runtime.Cuda.Available);

   private readonly record struct AccelerationOutcome(bool Selected, string Reason);
}
