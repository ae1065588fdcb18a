/*
 * Collects a hardware profile on a thread-pool thread from WMI classes in the CIMV2 and TPM
 * namespaces, and from the registry MachineGuid value. A missing value becomes an empty string and
 * adds a note to DetectionNotes naming what was unavailable. Registry access errors are noted with
 * their message rather than thrown. ReliabilityHelper then sets the virtual-machine flag, and the
 * clone flag is applied to a copy once every other field is filled.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.SystemDiagnostics.Utilities;

namespace SytaRio.Services;

/// <summary>
/// Windows hardware snapshot for the machine fingerprint, read through WMI and the registry. A
/// value the host does not give stays empty, and a note says which query came back empty.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class HardwareCollector : IHardwareCollector
{
    private const string Cimv2 = @"root\CIMV2";
    private const string TpmScope = @"root\CIMV2\Security\MicrosoftTpm";

    public Task<HardwareProfile> CollectAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var notes = new List<string>();
        // The local helper shares the notes list and the token. Cancellation is checked before
        // each WMI read, so a cancelled collection throws instead of returning a partial profile.
        string Read(string className, string property)
        {
            ct.ThrowIfCancellationRequested();
            var value = WmiHelper.TryGetFirstString(Cimv2, className, property);
            if (value is null) notes.Add($"{className}.{property} unavailable");
            return value ?? string.Empty;
        }

        // Builds a drive ID in the DeviceID form "C:", without a trailing backslash. If the system
        // directory has no root, it falls back to "C:".
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
        var volumeSerial = WmiHelper.Query(Cimv2, "Win32_LogicalDisk", "DeviceID", "VolumeSerialNumber")
            .Where(row => string.Equals(row["DeviceID"]?.ToString(), systemDrive, StringComparison.OrdinalIgnoreCase))
            .Select(row => row["VolumeSerialNumber"]?.ToString())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (volumeSerial is null) notes.Add("Win32_LogicalDisk.VolumeSerialNumber unavailable");

        // Only the presence of a row and two of its text values are used from this query.
        var tpm = WmiHelper.Query(TpmScope, "Win32_Tpm", "IsEnabled_InitialValue", "ManufacturerIdTxt", "SpecVersion")
            .FirstOrDefault();
        if (tpm is null) notes.Add("Win32_Tpm unavailable");

        string? machineGuid = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid")?.ToString();
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            notes.Add("MachineGuid unavailable: " + exception.Message);
        }

        // These four are read into locals because both the profile and the virtual-machine check
        // use them.
        var manufacturer = Read("Win32_ComputerSystem", "Manufacturer");
        var model = Read("Win32_ComputerSystem", "Model");
        var biosVersion = Read("Win32_BIOS", "SMBIOSBIOSVersion");
        var baseBoardProduct = Read("Win32_BaseBoard", "Product");
        var profile = new HardwareProfile
        {
            SystemUuid = Read("Win32_ComputerSystemProduct", "UUID"),
            BiosSerialNumber = Read("Win32_BIOS", "SerialNumber"),
            BaseBoardSerialNumber = Read("Win32_BaseBoard", "SerialNumber"),
            BaseBoardProduct = baseBoardProduct,
            SystemEnclosureSerialNumber = Read("Win32_SystemEnclosure", "SerialNumber"),
            ProcessorId = Read("Win32_Processor", "ProcessorId"),
            SystemDriveVolumeSerial = volumeSerial ?? string.Empty,
            MachineGuid = machineGuid ?? string.Empty,
            TpmPresent = tpm is null ? null : true,
            TpmManufacturer = tpm?["ManufacturerIdTxt"]?.ToString() ?? string.Empty,
            TpmVersion = tpm?["SpecVersion"]?.ToString() ?? string.Empty,
            SystemManufacturer = manufacturer,
            SystemModel = model,
            BiosVersion = biosVersion,
            IsVirtualMachine = ReliabilityHelper.DetectVirtualMachine(manufacturer, model, biosVersion, baseBoardProduct),
            DetectionNotes = notes,
        };
        // The clone check takes the finished profile, so it runs last and its result goes onto a
        // with-copy.
        return profile with { IsSuspiciousVirtualMachineClone = ReliabilityHelper.DetectSuspiciousVirtualMachineClone(profile) };
    }, ct);
}
