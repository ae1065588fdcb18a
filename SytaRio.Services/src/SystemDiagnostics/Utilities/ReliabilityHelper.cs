/*
 * Scores hardware identifier fields for a machine fingerprint. Each field has a fixed weight and a
 * base reliability, and the reliability is lowered for short values and, inside a virtual machine,
 * for the UUID and the firmware serials. Virtual machines are detected from vendor strings, and a
 * suspected clone is flagged when a VM keeps its UUID and machine GUID but has no usable BIOS or
 * baseboard serial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Services.SystemDiagnostics.Utilities;

internal static class ReliabilityHelper
{
    /// <summary>
    /// The weights total 115, and the lookup ignores case; an unlisted field gets weight 0.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ConfiguredWeights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["UUID"] = 35,
        ["BIOS_SERIAL"] = 20,
        ["BASEBOARD_SERIAL"] = 20,
        ["SYSTEM_ENCLOSURE_SERIAL"] = 10,
        ["TPM"] = 10,
        ["CPU_ID"] = 5,
        ["MACHINE_GUID"] = 5,
        ["SYSTEM_DRIVE_VOLUME_SERIAL"] = 5,
        ["BASEBOARD_PRODUCT"] = 5
    };

    private static readonly string[] VirtualMachineMarkers =
    [
        "VMWARE",
        "VIRTUALBOX",
        "VIRTUAL MACHINE",
        "HYPER-V",
        "MICROSOFT CORPORATION VIRTUAL",
        "KVM",
        "QEMU",
        "XEN",
        "PARALLELS"
    ];

    public static int GetConfiguredWeight(string fieldName)
    {
        return ConfiguredWeights.TryGetValue(fieldName, out int weight) ? weight : 0;
    }

    public static (double Reliability, string? DowngradeReason) GetReliability(string fieldName, string normalizedValue, bool isVirtualMachine)
    {
        // Unlike the weights lookup, this match is case-sensitive, so an unlisted or differently
        // cased name gets 0.5.
        double reliability = fieldName switch
        {
            "UUID" => 1.0,
            "BIOS_SERIAL" => 0.95,
            "BASEBOARD_SERIAL" => 0.95,
            "SYSTEM_ENCLOSURE_SERIAL" => 0.85,
            "TPM" => 1.0,
            "CPU_ID" => 0.8,
            "MACHINE_GUID" => 0.8,
            "SYSTEM_DRIVE_VOLUME_SERIAL" => 0.7,
            "BASEBOARD_PRODUCT" => 0.6,
            _ => 0.5,
        };

        string? reason = null;
        // For example, a 4-character BIOS_SERIAL gets 0.95 × 0.6 = 0.57; TPM values are exempt
        // from this cut.
        if (normalizedValue.Length < 6 && fieldName != "TPM")
        {
            reliability *= 0.6;
            reason = "Short identifier downgraded.";
        }

        if (isVirtualMachine && (fieldName == "UUID" || fieldName == "BIOS_SERIAL" || fieldName == "BASEBOARD_SERIAL" || fieldName == "SYSTEM_ENCLOSURE_SERIAL"))
        {
            reliability *= 0.75;
            // The cuts compound: a short BIOS serial in a VM gets 0.95 × 0.6 × 0.75 = 0.4275, and
            // both reasons are joined.
            reason = string.IsNullOrWhiteSpace(reason) ? "VM environment lowered trust." : $"{reason} VM environment lowered trust.";
        }

        return (Math.Clamp(reliability, 0.0, 1.0), reason);
    }

    public static bool DetectVirtualMachine(string? manufacturer, string? model, string? biosVersion, string? baseBoardProduct)
    {
        // Blank values are skipped, and the rest are uppercased so they can be compared with the
        // uppercase markers.
        string joined = string.Join(" | ",
            new[] { manufacturer, model, biosVersion, baseBoardProduct }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.ToUpperInvariant()));

        // Markers match as plain substrings, not whole words.
        return VirtualMachineMarkers.Any(marker => joined.Contains(marker, StringComparison.Ordinal));
    }

    public static bool DetectSuspiciousVirtualMachineClone(HardwareProfile profile)
    {
        // "Usable" means NormalizeIdentifier returns a value, so a placeholder serial counts as
        // missing.
        return profile.IsVirtualMachine
            && NormalizationHelper.NormalizeIdentifier(profile.SystemUuid) is not null
            && NormalizationHelper.NormalizeIdentifier(profile.MachineGuid) is not null
            && NormalizationHelper.NormalizeIdentifier(profile.BiosSerialNumber) is null
            && NormalizationHelper.NormalizeIdentifier(profile.BaseBoardSerialNumber) is null;
    }
}
