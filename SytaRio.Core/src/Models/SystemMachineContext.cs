namespace SytaRio.Core.Models;

/// <summary>
/// Collective system/machine identity exposed by core after the
/// hardware + fingerprint + runtime services have all warmed up.
///
/// Where this fits in the fingerprint model:
///   - HardwareProfile: low-level/device identity, VMware context,
///     motherboard/BIOS/NIC/disk facts. Useful but not the sole
///     user-facing identity.
///   - FingerprintResult: combined pseudonym for the whole machine.
///     This technically is a hardware/machine identity too, but the
///     domain purpose is the opposite: collapse identity variance into
///     a stable everyday handle for app/support/block rules.
///   - SystemRuntimeInfo: OS/CPU/memory state around that machine.
///   - CapturedAtUtc: when the bundle was assembled.
///
/// This lets a bridge expose one app-level system API while keeping the
/// specialized hardware APIs available for diagnostics and advanced UI.
/// </summary>
public sealed record SystemMachineContext
{
    // Hardware & device fingerprinting profile snapshot.
    public required HardwareProfile HardwareProfile { get; init; }

    // Stable-but-forkable combined pseudonym for the whole machine.
    public required FingerprintResult Fingerprint { get; init; }

    // OS / CPU / memory state.
    public required SystemRuntimeInfo Runtime { get; init; }

    // When the bundle was captured in the service.
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
