/*
 * Gathers a SystemRuntimeInfo snapshot on a Linux or macOS host and picks a runtime name from it.
 * DetectAsync runs on the thread pool and reads /proc/cpuinfo and /proc/meminfo through ReadLines.
 * Outside macOS it also queries nvidia-smi; on every host it checks for a Vulkan loader file and
 * measures free space on the root of the application's folder. The helpers parse colon-separated
 * text lines, and a figure they can't find falls back to a runtime value or stays null. Read
 * failures of the files and of free space become empty input or a note.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Trial;

namespace SytaRio.Services;

/// <summary>
/// Runtime details of a Linux or macOS host: the OS, CPU and memory from the runtime and /proc,
/// NVIDIA GPUs and their driver from nvidia-smi, Vulkan from its loader library. The runtime it
/// recommends is one the local AI bundles are built for.
/// </summary>
internal sealed class CrossPlatformSystemRuntimeDetector : ISystemRuntimeDetector
{
    /// <summary>
    /// Vulkan counts as available when any of these paths exists as a file; the library itself is
    /// never loaded.
    /// </summary>
    private static readonly string[] VulkanLoaders =
    [
        "/usr/lib/x86_64-linux-gnu/libvulkan.so.1", "/usr/lib/aarch64-linux-gnu/libvulkan.so.1",
        "/usr/lib64/libvulkan.so.1", "/usr/lib/libvulkan.so.1",
    ];

    /// <summary>
    /// Cancellation is checked when Task.Run starts and once more after the /proc files are read.
    /// </summary>
    public Task<SystemRuntimeInfo> DetectAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var notes = new List<string>();
        // For example, X64 becomes "x64", which is later built into the recommended runtime name.
        var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        // On macOS these files don't exist, so both arrays are empty and the fields that use them
        // fall back.
        var cpuInfo = ReadLines("/proc/cpuinfo");
        var memInfo = ReadLines("/proc/meminfo");
        ct.ThrowIfCancellationRequested();

        var gpus = new List<GpuRuntimeInfo>();
        string? driver = null;
        if (!OperatingSystem.IsMacOS())
        {
            // With no header and no units, each output line reads: name, total memory in MiB,
            // driver version.
            var smi = SecretCli.Run("nvidia-smi",
                ["--query-gpu=name,memory.total,driver_version", "--format=csv,noheader,nounits"]);
            foreach (var line in (smi ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var fields = line.Split(',', StringSplitOptions.TrimEntries);
                // A line with fewer than three fields is skipped.
                if (fields.Length < 3) continue;
                // The driver of the first listed GPU stands for all of them.
                driver ??= fields[2];
                gpus.Add(new GpuRuntimeInfo
                {
                    Vendor = "NVIDIA",
                    Name = fields[0],
                    VramGb = double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mib) ? mib / 1024d : null,
                    DriverVersion = fields[2],
                });
            }
            // A null result from the run is noted; with no output, the GPU list stays empty.
            if (smi is null) notes.Add("nvidia-smi unavailable: no NVIDIA driver detected");
        }

        // Only the part before the first dot counts: "600.1" gives cuda12 and "400.1" gives
        // cuda11. A missing driver or a non-numeric first part gives null.
        var cudaFamily = driver is not null && int.TryParse(driver.Split('.')[0], out var major)
            ? major >= 525 ? "cuda12" : "cuda11"
            : null;
        var vulkan = VulkanLoaders.Any(File.Exists);
        var os = OperatingSystem.IsMacOS() ? "osx" : "linux";
        // macOS always gets metal. Linux gets vulkan only when a loader exists and nvidia-smi
        // listed at least one GPU; otherwise it gets cpu, e.g. "linux-x64-cpu".
        var recommended = OperatingSystem.IsMacOS() ? $"osx-{architecture}-metal"
            : vulkan && gpus.Count > 0 ? $"linux-{architecture}-vulkan"
            : $"linux-{architecture}-cpu";

        // Free space is read for the drive holding the application folder, or for "/" when no root
        // can be taken.
        var storageRoot = Path.GetPathRoot(AppContext.BaseDirectory) ?? "/";
        double? freeGb = null;
        // Dividing bytes by 2^30 gives GiB.
        try { freeGb = new DriveInfo(storageRoot).AvailableFreeSpace / 1073741824d; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            notes.Add("Free space unavailable: " + exception.Message);
        }

        // DirectML is always reported unavailable here. Total RAM falls back to the GC's
        // available-memory figure when MemTotal can't be read.
        return new SystemRuntimeInfo
        {
            Os = new OperatingSystemRuntimeInfo
            {
                Name = OsReleaseName() ?? RuntimeInformation.OSDescription,
                Version = Environment.OSVersion.Version.ToString(),
                Build = RuntimeInformation.OSDescription,
            },
            Cpu = new CpuRuntimeInfo
            {
                Architecture = architecture,
                Name = Field(cpuInfo, "model name") ?? "Unknown CPU",
                PhysicalCoreCount = PhysicalCores(cpuInfo),
                LogicalCoreCount = Environment.ProcessorCount,
                Avx2Supported = Avx2.IsSupported,
                Avx512Supported = Avx512F.IsSupported,
            },
            Memory = new MemoryRuntimeInfo
            {
                TotalRamGb = KibToGb(Field(memInfo, "MemTotal")) ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d,
                AvailableRamGb = KibToGb(Field(memInfo, "MemAvailable")),
            },
            Storage = new StorageRuntimeInfo { RootPath = storageRoot, FreeSpaceGb = freeGb },
            Gpus = gpus,
            Cuda = new CudaRuntimeInfo
            {
                Available = driver is not null,
                DriverVersion = driver,
                CompatibleRuntimeFamily = cudaFamily,
                DetectedBy = driver is null ? null : "nvidia-smi",
            },
            Vulkan = new VulkanRuntimeInfo { Available = vulkan },
            DirectMl = new DirectMlRuntimeInfo { LikelyAvailable = false },
            RecommendedRuntime = recommended,
            VerboseDetectionNotes = notes,
        };
    }, ct);

    /// <summary>
    /// A missing or unreadable file yields an empty array, so callers never see the failure.
    /// </summary>
    private static string[] ReadLines(string path)
    {
        try { return File.Exists(path) ? File.ReadAllLines(path) : []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Takes the first line that starts with name and has a colon after its first character, and
    /// returns the trimmed text after that colon if it isn't empty. The match is by prefix, so a
    /// longer key that begins with name also matches.
    /// </summary>
    private static string? Field(string[] lines, string name) => lines
        .Where(line => line.StartsWith(name, StringComparison.Ordinal) && line.IndexOf(':') > 0)
        .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
        .FirstOrDefault(value => value.Length > 0);

    /// <summary>Distinct (physical id, core id) pairs; the logical count when cpuinfo has none.</summary>
    private static int PhysicalCores(string[] cpuInfo)
    {
        // Hyper-threads repeat a core id under the same physical id, so they collapse into one
        // pair. For example, one socket listing core ids 0, 0, 1, 1 gives 2.
        var cores = new HashSet<(string, string)>();
        // This stays "0" until a physical id line appears, so a cpuinfo without such lines counts
        // all core ids as one socket.
        string physical = "0";
        foreach (var line in cpuInfo)
        {
            var separator = line.IndexOf(':');
            if (separator <= 0) continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key == "physical id") physical = value;
            else if (key == "core id") cores.Add((physical, value));
        }
        return cores.Count > 0 ? cores.Count : Environment.ProcessorCount;
    }

    /// <summary>
    /// For "16384000 kB", the first token, 16384000 KiB, is divided by 2^20 to give 15.625 GiB.
    /// NumberStyles.None rejects signs, so such a value gives null.
    /// </summary>
    private static double? KibToGb(string? value) =>
        value?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var number, ..]
        && long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var kib)
            ? kib / 1048576d
            : null;

    /// <summary>
    /// Passes the lines of /etc/os-release to Field and strips surrounding double quotes from what
    /// it returns. A null result makes the caller use the OS description instead.
    /// </summary>
    private static string? OsReleaseName() =>
        Field(ReadLines("/etc/os-release"), "PRETTY_NAME")?.Trim('"');
}
