/*
 * Builds a single snapshot of the machine the first time it is requested and serves that same
 * snapshot to every later caller. The snapshot holds a hardware profile, a fingerprint derived
 * from it and runtime capabilities. EnsureInitializedAsync uses double-checked locking: a
 * lock-free read of Current, then a one-permit semaphore and a second check, so concurrent first
 * callers run collection only once. Failures in hardware collection or runtime detection are
 * logged and replaced with minimal fallback objects instead of failing; only cancellation of the
 * caller's token propagates. Once published, the snapshot is never recollected, even when it holds
 * fallbacks, and its details are written to the log.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class SystemMachineContextService : ISystemMachineContextService
{
    private readonly IHardwareCollector _hardwareCollector;
    private readonly IFingerprintBuilder _fingerprintBuilder;
    private readonly ISystemRuntimeDetector _runtimeDetector;
    private readonly ILogger<SystemMachineContextService> _logger;
    /// <summary>
    /// A single permit, so at most one caller runs collection at a time.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate;
    /// <summary>
    /// Null until the first completed initialization; it is written only through Volatile.Write and
    /// read only through Volatile.Read.
    /// </summary>
    private SystemMachineContext? _current;

    public SystemMachineContextService(
        IHardwareCollector hardwareCollector,
        IFingerprintBuilder fingerprintBuilder,
        ISystemRuntimeDetector runtimeDetector,
        ILogger<SystemMachineContextService> logger)
    {
        _hardwareCollector = hardwareCollector;
        _fingerprintBuilder = fingerprintBuilder;
        _runtimeDetector = runtimeDetector;
        _logger = logger;
        _initializationGate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Pairs with the Volatile.Write in EnsureInitializedAsync, so a thread that sees a non-null
    /// value also sees the fully built snapshot.
    /// </summary>
    public SystemMachineContext? Current => Volatile.Read(ref _current);

    public async Task<SystemMachineContext> EnsureInitializedAsync(CancellationToken ct = default)
    {
        // Fast path that skips the semaphore once a snapshot exists.
        var existing = Current;
        if (existing is not null)
        {
            return existing;
        }

        // Awaited outside the try, so Release in finally runs only when the permit was actually
        // acquired; a wait aborted by cancellation releases nothing.
        await _initializationGate.WaitAsync(ct);
        try
        {
            // Second check, because another caller may have finished initialization while this one
            // waited for the gate.
            existing = Current;
            if (existing is not null)
            {
                return existing;
            }

            var stopwatch = Stopwatch.StartNew();

            HardwareProfile hardwareProfile;
            // The filter lets an OperationCanceledException escape only when this call's own token
            // is cancelled. Cancellation from any other source, and every other exception, counts
            // as a collection failure and gets a fallback. A cancelled call leaves _current null,
            // so the next call starts over.
            try
            {
                hardwareProfile = await _hardwareCollector.CollectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Hardware profile collection failed during startup.");
                // Only the note carrying the exception message is set; every other property keeps
                // the model's defaults.
                hardwareProfile = new HardwareProfile
                {
                    DetectionNotes = new[] { "Hardware collection fallback: " + ex.Message }
                };
            }

            SystemRuntimeInfo runtime;
            try
            {
                runtime = await _runtimeDetector.DetectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "System runtime detection failed during startup.");
                // The fallback is derived from the OS architecture. Architecture is the
                // lower-cased enum name, such as "x64" or "arm64". Arm64 gives
                // "windows-arm64-cpu", and every other architecture, including x86, gives
                // "windows-x64-cpu".
                runtime = new SystemRuntimeInfo
                {
                    Cpu = new CpuRuntimeInfo
                    {
                        Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                        Name = "Unknown CPU"
                    },
                    RecommendedRuntime = RuntimeInformation.OSArchitecture == Architecture.Arm64
                        ? "windows-arm64-cpu"
                        : "windows-x64-cpu",
                    VerboseDetectionNotes = new[] { "Runtime detection fallback: " + ex.Message }
                };
            }

            // The fingerprint is built from the hardware profile only, even when that profile is
            // the fallback; runtime info does not feed into it.
            var fingerprint = _fingerprintBuilder.Build(hardwareProfile, null);
            var snapshot = new SystemMachineContext
            {
                HardwareProfile = hardwareProfile,
                Fingerprint = fingerprint,
                Runtime = runtime,
                CapturedAtUtc = DateTimeOffset.UtcNow
            };

            // Published before the log calls, so if logging throws the snapshot is already set and
            // later calls return it.
            Volatile.Write(ref _current, snapshot);
            _logger.LogInformation(
                "System machine context initialized in {ElapsedMs} ms. FingerprintScore={Score}; Vm={Vm}; Runtime={Runtime}",
                stopwatch.ElapsedMilliseconds,
                snapshot.Fingerprint.WeightedScore,
                snapshot.HardwareProfile.IsVirtualMachine,
                snapshot.Runtime.RecommendedRuntime);
            LogFingerprintDetails(_logger, snapshot);
            LogRuntimeDetails(_logger, snapshot);
            return snapshot;
        }
        finally
        {
            // Runs after success, failure or cancellation once the permit is held, so a failed
            // attempt does not block later callers.
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// Writes one summary line, one line per fingerprint field and one per detection note, each
    /// with a bracketed tag that sets these lines apart in the log.
    /// </summary>
    private static void LogFingerprintDetails(ILogger logger, SystemMachineContext snapshot)
    {
        logger.LogInformation(
            "[MACHINE-FP] Hash={Hash}; Score={Score:F2}; IsVm={IsVm}; SuspiciousClone={SuspiciousClone}; Manufacturer={Manufacturer}; Model={Model}; BiosVersion={BiosVersion}; TpmPresent={TpmPresent}; TpmManufacturer={TpmManufacturer}; TpmVersion={TpmVersion}",
            snapshot.Fingerprint.FingerprintHash,
            snapshot.Fingerprint.WeightedScore,
            snapshot.HardwareProfile.IsVirtualMachine,
            snapshot.HardwareProfile.IsSuspiciousVirtualMachineClone,
            snapshot.HardwareProfile.SystemManufacturer,
            snapshot.HardwareProfile.SystemModel,
            snapshot.HardwareProfile.BiosVersion,
            snapshot.HardwareProfile.TpmPresent,
            snapshot.HardwareProfile.TpmManufacturer,
            snapshot.HardwareProfile.TpmVersion);

        foreach (var field in snapshot.Fingerprint.Fields)
        {
            logger.LogInformation(
                "[MACHINE-FP-FIELD] Name={Name}; Valid={Valid}; ConfiguredWeight={ConfiguredWeight}; AppliedWeight={AppliedWeight:F2}; Reliability={Reliability:F2}; Value={Value}; Normalized={Normalized}; Notes={Notes}",
                field.Name,
                field.Valid,
                field.ConfiguredWeight,
                field.AppliedWeight,
                field.ReliabilityScore,
                field.Value,
                field.NormalizedValue,
                field.Notes);
        }

        // Includes the fallback note when hardware collection failed.
        foreach (var note in snapshot.HardwareProfile.DetectionNotes)
        {
            logger.LogInformation("[MACHINE-FP-NOTE] {Note}", note);
        }
    }

    /// <summary>
    /// Writes a runtime summary, then the GPU lines, then the CUDA and accelerator lines, and
    /// finally each detection note.
    /// </summary>
    private static void LogRuntimeDetails(ILogger logger, SystemMachineContext snapshot)
    {
        logger.LogInformation(
            "[LLAMA-RUNTIME] Recommended={RecommendedRuntime}; Os={OsName}; OsVersion={OsVersion}; OsBuild={OsBuild}; CpuArchitecture={CpuArchitecture}; Cpu={CpuName}; PhysicalCores={PhysicalCores}; LogicalCores={LogicalCores}; Avx2={Avx2}; Avx512={Avx512}; RamGb={RamGb:F2}; RamFreeGb={RamFreeGb}; StorageRoot={StorageRoot}; StorageFreeGb={StorageFreeGb}",
            snapshot.Runtime.RecommendedRuntime,
            snapshot.Runtime.Os.Name,
            snapshot.Runtime.Os.Version,
            snapshot.Runtime.Os.Build,
            snapshot.Runtime.Cpu.Architecture,
            snapshot.Runtime.Cpu.Name,
            snapshot.Runtime.Cpu.PhysicalCoreCount,
            snapshot.Runtime.Cpu.LogicalCoreCount,
            snapshot.Runtime.Cpu.Avx2Supported,
            snapshot.Runtime.Cpu.Avx512Supported,
            snapshot.Runtime.Memory.TotalRamGb,
            snapshot.Runtime.Memory.AvailableRamGb,
            snapshot.Runtime.Storage.RootPath,
            snapshot.Runtime.Storage.FreeSpaceGb);

        // The GPU section always yields at least one line, so an empty GPU list still shows up in
        // the log.
        if (snapshot.Runtime.Gpus.Count == 0)
        {
            logger.LogInformation("[LLAMA-RUNTIME-GPU] No GPUs detected.");
        }
        else
        {
            foreach (var gpu in snapshot.Runtime.Gpus)
            {
                logger.LogInformation(
                    "[LLAMA-RUNTIME-GPU] Vendor={Vendor}; Name={Name}; VramGb={VramGb}; DriverVersion={DriverVersion}; DriverDate={DriverDate}",
                    gpu.Vendor,
                    gpu.Name,
                    gpu.VramGb,
                    gpu.DriverVersion,
                    gpu.DriverDate);
            }
        }

        logger.LogInformation(
            "[LLAMA-RUNTIME-CUDA] Available={Available}; DriverVersion={DriverVersion}; CompatibleRuntimeFamily={CompatibleRuntimeFamily}; DetectedBy={DetectedBy}",
            snapshot.Runtime.Cuda.Available,
            snapshot.Runtime.Cuda.DriverVersion,
            snapshot.Runtime.Cuda.CompatibleRuntimeFamily,
            snapshot.Runtime.Cuda.DetectedBy);
        logger.LogInformation(
            "[LLAMA-RUNTIME-ACCEL] Vulkan={Vulkan}; DirectMlLikely={DirectMlLikely}",
            snapshot.Runtime.Vulkan.Available,
            snapshot.Runtime.DirectMl.LikelyAvailable);

        // Includes the fallback note when runtime detection failed.
        foreach (var note in snapshot.Runtime.VerboseDetectionNotes)
        {
            logger.LogInformation("[LLAMA-RUNTIME-NOTE] {Note}", note);
        }
    }
}
