/*
 * Builds a fixed, in-memory catalog of downloadable native runtimes for llama.cpp and ONNX
 * Runtime, one entry per version, OS, architecture and backend. Two factory helpers fill the
 * shared fields of each entry, prefix the file id with the download proxy address, and pick the
 * executable or library that must exist after extraction. Companion archives with CUDA runtime
 * libraries are attached to the entries that need them. Everything hangs off the static list All,
 * and the two filtered views re-filter that list by family each time they are enumerated.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// 运行时条目集合：llama.cpp + ONNX Runtime。
/// 所有 id / url 都自包含——此处事先知道每一项，用户按"平台 + 后端"挑一条即可。
/// url 走下载代理，固定指向上游版本。
/// </summary>
internal static class LocalAiRuntimeManifestCatalog
{
    /// <summary>当前推荐的 llama.cpp 版本。</summary>
    public const string CurrentLlamaVersion = "b9878";
    /// <summary>
    /// Used only by the entries flagged legacy: true. The older build covers 11 platform/backend
    /// combinations, fewer than the 19 of the current build. For example, it has no Linux x64 entry
    /// and no OpenVINO or Adreno entry, so a caller falling back to it may find no match.
    /// </summary>
    public const string LegacyLlamaVersion = "b8937";
    /// <summary>
    /// Shared by ten of the eleven ONNX entries. The legacy Windows ONNX entry passes the literal
    /// "legacy" as its version instead.
    /// </summary>
    public const string CurrentOnnxVersion = "1.20.1";

    // ---- 下载代理 ----
    //   <Cdn><fileId>   ← 开放下载入口
    private const string Cdn = "https://fd.download-proxy.example/f/";

    /// <summary>
    /// Appends the id verbatim with no escaping or separator. This relies on Cdn already ending in
    /// a slash, so that "abc" becomes ".../f/abc". It is called both inside the entry factories and
    /// in the companion field initializers below.
    /// </summary>
    private static string U(string id) => Cdn + id;

    // ---- 条目辅助 ----
    private static RuntimeManifestEntry Llama(string runtimeId, string version, string os, string arch, string backend,
        string fileName, string fileId, RuntimeArchiveFormat format, bool legacy,
        params RuntimeCompanionArchive[] companions) =>
        new()
        {
            RuntimeId = runtimeId,
            Family = RuntimeFamily.LlamaCpp,
            Version = version,
            Os = os,
            Architecture = arch,
            Backend = backend,
            ArchiveFileName = fileName,
            Url = U(fileId),
            Format = format,
            IsLegacy = legacy,
            Companions = companions,
            RequiredFiles = format == RuntimeArchiveFormat.Zip ? LlamaWinRequired : LlamaUnixRequired,
        };

    /// <summary>
    /// Mirrors Llama except for two things: it sets Family to Onnx, and it picks RequiredFiles by
    /// the os string instead of by archive format. Only "windows" and "linux" are matched exactly.
    /// Any other value, including a misspelled OS, falls through to the macOS dylib name.
    /// </summary>
    private static RuntimeManifestEntry Onnx(string runtimeId, string version, string os, string arch, string backend,
        string fileName, string fileId, RuntimeArchiveFormat format, bool legacy,
        params RuntimeCompanionArchive[] companions) =>
        new()
        {
            RuntimeId = runtimeId,
            Family = RuntimeFamily.Onnx,
            Version = version,
            Os = os,
            Architecture = arch,
            Backend = backend,
            ArchiveFileName = fileName,
            Url = U(fileId),
            Format = format,
            IsLegacy = legacy,
            Companions = companions,
            RequiredFiles = os switch
            {
                "windows" => OnnxWinRequired,
                "linux" => OnnxLinuxRequired,
                _ => OnnxOsxRequired,
            },
        };

    /// <summary>目录里所有 llama.cpp 条目。</summary>
    public static IEnumerable<RuntimeManifestEntry> Llamas =>
        All.Where(e => e.Family == RuntimeFamily.LlamaCpp);

    /// <summary>目录里所有 ONNX Runtime 条目。</summary>
    public static IEnumerable<RuntimeManifestEntry> OnnxRuntimes =>
        All.Where(e => e.Family == RuntimeFamily.Onnx);

    /// <summary>
    /// A single instance shared by both the current and the legacy windows-x64-cuda12 entries. Each
    /// call to Llama wraps it in a fresh one-element params array, but the object inside is the
    /// same, so it must not be mutated per entry.
    /// </summary>
    private static readonly RuntimeCompanionArchive Cudart124 = new(
        "cudart-llama-bin-win-cuda-12.4-x64.zip",
        U("5f975f78-7d71-4734-83f6-6a73d841e6cc"),
        RuntimeArchiveFormat.Zip);

    // 随 llama.cpp cuda-13 包一并下发：该包用 CUDA 13 构建，依赖 CUDA 13 运行库。
    private static readonly RuntimeCompanionArchive Cudart131 = new(
        "cudart-llama-bin-win-cuda-13.1-x64.zip",
        U("6c01a0d5-a8c3-4d3e-87c1-6a3c864913c0"),
        RuntimeArchiveFormat.Zip);

    /// <summary>
    /// Paired only with the current build's CUDA 13.3 archive. The legacy CUDA 13 entry is built
    /// against 13.1 and takes Cudart131, so the companion's CUDA minor version has to match the
    /// main archive's.
    /// </summary>
    private static readonly RuntimeCompanionArchive Cudart133 = new(
        "cudart-llama-bin-win-cuda-13.3-x64.zip",
        U("b3f59e32-fc1d-4309-9a92-c7a9f2e8d283"),
        RuntimeArchiveFormat.Zip);

    // ---- ONNX CUDA 12.x 运行库。基础包是 CUDA 无关的 ——
    //      要用 CUDA 得把依赖包解压到运行库旁边。----
    private static readonly RuntimeCompanionArchive[] OnnxCuda12WindowsDeps =
    [
        new("onnx-cuda12-deps-win-x64.zip",
            U("065ea992-ee53-4a07-9ac1-65fc890af835"),
            RuntimeArchiveFormat.Zip),
    ];

    /// <summary>
    /// The dependency arrays are passed straight into the params parameter, so C# uses this exact
    /// array as the entry's Companions rather than copying it. Changing an element here or through
    /// the entry affects both.
    /// </summary>
    private static readonly RuntimeCompanionArchive[] OnnxCuda12LinuxDeps =
    [
        new("onnx-cuda12-deps-linux-x64.tgz",
            U("d0172545-a6ab-4e18-b3dd-d6c411a811f6"),
            RuntimeArchiveFormat.Tgz),
    ];

    // ---- 必需文件 ----
    private static readonly string[] LlamaWinRequired = ["llama-server.exe"];
    /// <summary>
    /// The Llama factory chooses this list for any non-Zip format, not by OS. It is correct here
    /// only because every Linux and macOS llama entry is Tgz and every Windows one is Zip. A
    /// Windows Tgz entry would wrongly expect an extension-less binary.
    /// </summary>
    private static readonly string[] LlamaUnixRequired = ["llama-server"];
    /// <summary>
    /// Required by every Windows ONNX entry, including the CPU, GPU, DirectML and legacy packages.
    /// </summary>
    private static readonly string[] OnnxWinRequired = ["onnxruntime.dll"];
    /// <summary>
    /// Required by the Linux ONNX entries for both x64 and arm64.
    /// </summary>
    private static readonly string[] OnnxLinuxRequired = ["libonnxruntime.so"];
    /// <summary>
    /// Acts as the fallback in the Onnx switch, so any os value other than "windows" or "linux"
    /// ends up expecting this file.
    /// </summary>
    private static readonly string[] OnnxOsxRequired = ["libonnxruntime.dylib"];

    /// <summary>
    /// Declared after every companion and required-file field on purpose. Static initializers run
    /// in textual order, so if All were moved above them, the factories would read still-null
    /// fields and store null Companions and RequiredFiles. RuntimeId alone is not a unique key: the
    /// current and legacy builds reuse ids such as "windows-x64-cpu", so an entry is identified by
    /// RuntimeId together with Version. Backend is not unique per platform either. Both
    /// "windows-x64-cuda12" and "windows-x64-cuda13" report "cuda", and the two Linux SYCL entries
    /// both report "sycl", so a lookup by platform and backend can return several entries. Within
    /// each family, current entries come before legacy ones.
    /// </summary>
    public static IReadOnlyList<RuntimeManifestEntry> All { get; } =
    [
        // ==== llama.cpp b9878 ====
        // openvino 条目给 Windows + Linux 上的 Intel NPU 用。
        Llama("windows-x64-cpu", CurrentLlamaVersion, "windows", "x64", "cpu",
            "llama-b9878-bin-win-cpu-x64.zip", "a3237d36-4fdb-4287-8498-b655ba9d2ffe",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-x64-vulkan", CurrentLlamaVersion, "windows", "x64", "vulkan",
            "llama-b9878-bin-win-vulkan-x64.zip", "90616622-dc8b-4453-9221-00bbc27dc522",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-x64-cuda12", CurrentLlamaVersion, "windows", "x64", "cuda",
            "llama-b9878-bin-win-cuda-12.4-x64.zip", "7c1eccda-389b-479a-a85a-1f5ee072c36e",
            RuntimeArchiveFormat.Zip, legacy: false, Cudart124),
        Llama("windows-x64-cuda13", CurrentLlamaVersion, "windows", "x64", "cuda",
            "llama-b9878-bin-win-cuda-13.3-x64.zip", "f9f951c8-70b3-40ea-a608-f18eca3d5bf9",
            RuntimeArchiveFormat.Zip, legacy: false, Cudart133),
        Llama("windows-x64-sycl", CurrentLlamaVersion, "windows", "x64", "sycl",
            "llama-b9878-bin-win-sycl-x64.zip", "17019cec-f190-493f-b7b3-30b8a0f9a73c",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-x64-hip-radeon", CurrentLlamaVersion, "windows", "x64", "hip",
            "llama-b9878-bin-win-hip-radeon-x64.zip", "cc3ca8f6-f75d-47bb-86ad-4d4feeea9d41",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-x64-openvino", CurrentLlamaVersion, "windows", "x64", "openvino",
            "llama-b9878-bin-win-openvino-2026.2.1-x64.zip", "f344d742-5690-4320-a70b-cba38f1312b7",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-arm64-cpu", CurrentLlamaVersion, "windows", "arm64", "cpu",
            "llama-b9878-bin-win-cpu-arm64.zip", "83e2f1bc-d3a1-4c8c-a765-8468efeb4d03",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("windows-arm64-adreno", CurrentLlamaVersion, "windows", "arm64", "opencl",
            "llama-b9878-bin-win-opencl-adreno-arm64.zip", "d9d44e2a-1073-4b1c-8240-ff641434c987",
            RuntimeArchiveFormat.Zip, legacy: false),
        Llama("linux-x64-cpu", CurrentLlamaVersion, "linux", "x64", "cpu",
            "llama-b9878-bin-ubuntu-x64.tar.gz", "160ba318-bc8e-4ff6-9a4b-4a260dcd0b45",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-x64-vulkan", CurrentLlamaVersion, "linux", "x64", "vulkan",
            "llama-b9878-bin-ubuntu-vulkan-x64.tar.gz", "d2a13cb5-df3a-4f3e-9d20-e116f10a45de",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-x64-sycl-fp16", CurrentLlamaVersion, "linux", "x64", "sycl",
            "llama-b9878-bin-ubuntu-sycl-fp16-x64.tar.gz", "8cae3ca4-d651-4ea3-99d8-cf3eeb3f7e46",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-x64-sycl-fp32", CurrentLlamaVersion, "linux", "x64", "sycl",
            "llama-b9878-bin-ubuntu-sycl-fp32-x64.tar.gz", "c41d31cf-e72d-4286-b9df-f976dcbacee6",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-x64-rocm", CurrentLlamaVersion, "linux", "x64", "hip",
            "llama-b9878-bin-ubuntu-rocm-7.2-x64.tar.gz", "b3142c10-1ae7-4c2e-ae80-7eac325e85ef",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-x64-openvino", CurrentLlamaVersion, "linux", "x64", "openvino",
            "llama-b9878-bin-ubuntu-openvino-2026.2.1-x64.tar.gz", "f838702c-748f-4f77-990f-9ddba1f52f70",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-arm64-cpu", CurrentLlamaVersion, "linux", "arm64", "cpu",
            "llama-b9878-bin-ubuntu-arm64.tar.gz", "4d67a0b6-6d15-4211-9a52-f3415ef29303",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("linux-arm64-vulkan", CurrentLlamaVersion, "linux", "arm64", "vulkan",
            "llama-b9878-bin-ubuntu-vulkan-arm64.tar.gz", "7a3af17f-d015-469c-9dcf-f9fc6c7db9dd",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("osx-arm64-metal", CurrentLlamaVersion, "osx", "arm64", "metal",
            "llama-b9878-bin-macos-arm64.tar.gz", "d4a14bd0-ec7e-4b27-904b-d1bbf92134a8",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Llama("osx-x64-metal", CurrentLlamaVersion, "osx", "x64", "metal",
            "llama-b9878-bin-macos-x64.tar.gz", "2456756d-571f-4df1-a3dc-c5f6bfc996be",
            RuntimeArchiveFormat.Tgz, legacy: false),

        // ==== llama.cpp b8937（旧版）====
        Llama("windows-x64-cpu", LegacyLlamaVersion, "windows", "x64", "cpu",
            "llama-b8937-bin-win-cpu-x64.zip", "c90d5220-c51c-4942-9915-dc376d1e85f2",
            RuntimeArchiveFormat.Zip, legacy: true),
        Llama("windows-x64-vulkan", LegacyLlamaVersion, "windows", "x64", "vulkan",
            "llama-b8937-bin-win-vulkan-x64.zip", "43130ca3-5d9a-48e9-812f-4e891b6ff828",
            RuntimeArchiveFormat.Zip, legacy: true),
        Llama("windows-x64-cuda12", LegacyLlamaVersion, "windows", "x64", "cuda",
            "llama-b8937-bin-win-cuda-12.4-x64.zip", "1e41a76f-4c5a-46af-89c5-3423459b8ee0",
            RuntimeArchiveFormat.Zip, legacy: true, Cudart124),
        Llama("windows-x64-cuda13", LegacyLlamaVersion, "windows", "x64", "cuda",
            "llama-b8937-bin-win-cuda-13.1-x64.zip", "a8aecfe6-579e-40ac-baef-f876ffcc8b85",
            RuntimeArchiveFormat.Zip, legacy: true, Cudart131),
        Llama("windows-x64-sycl", LegacyLlamaVersion, "windows", "x64", "sycl",
            "llama-b8937-bin-win-sycl-x64.zip", "6d81fa6e-bf02-47bc-b590-95948d4a087c",
            RuntimeArchiveFormat.Zip, legacy: true),
        Llama("windows-x64-hip-radeon", LegacyLlamaVersion, "windows", "x64", "hip",
            "llama-b8937-bin-win-hip-radeon-x64.zip", "973b4c2b-7edd-48a3-8404-608a908ccb67",
            RuntimeArchiveFormat.Zip, legacy: true),
        Llama("windows-arm64-cpu", LegacyLlamaVersion, "windows", "arm64", "cpu",
            "llama-b8937-bin-win-cpu-arm64.zip", "8044aec8-f45e-4f2c-855e-15d8904e63bc",
            RuntimeArchiveFormat.Zip, legacy: true),
        Llama("osx-arm64-metal", LegacyLlamaVersion, "osx", "arm64", "metal",
            "llama-b8937-bin-macos-arm64.tar.gz", "160b876a-7e20-40da-9b80-00993c054cf4",
            RuntimeArchiveFormat.Tgz, legacy: true),
        Llama("osx-x64-metal", LegacyLlamaVersion, "osx", "x64", "metal",
            "llama-b8937-bin-macos-x64.tar.gz", "cf0b96e3-2306-4e96-aae0-9b1785823769",
            RuntimeArchiveFormat.Tgz, legacy: true),
        Llama("linux-arm64-cpu", LegacyLlamaVersion, "linux", "arm64", "cpu",
            "llama-b8937-bin-ubuntu-arm64.tar.gz", "e64fd453-aeed-4577-bab8-827f2cbdb2f6",
            RuntimeArchiveFormat.Tgz, legacy: true),
        Llama("linux-arm64-vulkan", LegacyLlamaVersion, "linux", "arm64", "vulkan",
            "llama-b8937-bin-ubuntu-vulkan-arm64.tar.gz", "3b43122e-7fb4-4a9f-b028-e648a4077fab",
            RuntimeArchiveFormat.Tgz, legacy: true),

        // ==== ONNX Runtime 1.20.1 ====
        Onnx("onnx-windows-x64-cpu", CurrentOnnxVersion, "windows", "x64", "cpu",
            "onnxruntime-win-x64-1.20.1.zip", "f6589b04-0abf-4333-b4b0-32d865ef22e7",
            RuntimeArchiveFormat.Zip, legacy: false),
        Onnx("onnx-windows-x64-gpu", CurrentOnnxVersion, "windows", "x64", "gpu",
            "onnxruntime-win-x64-gpu-1.20.1.zip", "9c7a5af4-7815-45ca-bfe8-59f3cc909469",
            RuntimeArchiveFormat.Zip, legacy: false, OnnxCuda12WindowsDeps),
        Onnx("onnx-windows-arm64-cpu", CurrentOnnxVersion, "windows", "arm64", "cpu",
            "onnxruntime-win-arm64-1.20.1.zip", "268fdc34-2b86-4dd7-a0b2-e0aa83c03990",
            RuntimeArchiveFormat.Zip, legacy: false),
        // ---- 仅 DirectML 的 Windows 包（跨厂商 GPU——AMD / Intel / NVIDIA）----
        Onnx("onnx-windows-x64-directml", CurrentOnnxVersion, "windows", "x64", "directml",
            "onnx-windows-x64-directml-1.20.1.zip", "5862395f-202d-4747-997a-a112e46eb9f6",
            RuntimeArchiveFormat.Zip, legacy: false),
        Onnx("onnx-windows-arm64-directml", CurrentOnnxVersion, "windows", "arm64", "directml",
            "onnx-windows-arm64-directml-1.20.1.zip", "00115cde-672b-4580-b5b5-f819cebe6bf9",
            RuntimeArchiveFormat.Zip, legacy: false),
        Onnx("onnx-linux-x64-cpu", CurrentOnnxVersion, "linux", "x64", "cpu",
            "onnxruntime-linux-x64-1.20.1.tgz", "40a62bd1-2762-4406-83b6-91501617c6f5",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Onnx("onnx-linux-x64-gpu", CurrentOnnxVersion, "linux", "x64", "gpu",
            "onnxruntime-linux-x64-gpu-1.20.1.tgz", "fd75f247-74ae-4309-82e7-b00376251ba5",
            RuntimeArchiveFormat.Tgz, legacy: false, OnnxCuda12LinuxDeps),
        Onnx("onnx-linux-arm64-cpu", CurrentOnnxVersion, "linux", "arm64", "cpu",
            "onnxruntime-linux-aarch64-1.20.1.tgz", "8d02739e-6500-4c06-b08d-d8eb3cf6e239",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Onnx("onnx-osx-arm64-cpu", CurrentOnnxVersion, "osx", "arm64", "cpu",
            "onnxruntime-osx-arm64-1.20.1.tgz", "b66e4510-c87d-4219-bc1c-566e482c3ef7",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Onnx("onnx-osx-x64-cpu", CurrentOnnxVersion, "osx", "universal2", "cpu",
            "onnxruntime-osx-universal2-1.20.1.tgz", "46b6e6dc-bde0-4b76-a080-3866f7d27283",
            RuntimeArchiveFormat.Tgz, legacy: false),
        Onnx("onnx-windows-x64-legacy", "legacy", "windows", "x64", "cpu",
            "onnxruntime.zip", "69f072d3-739d-4870-9449-7f288d0491df",
            RuntimeArchiveFormat.Zip, legacy: true),
    ];
}
