/*
 * Holds string key constants for hardware fingerprint components, plus a read-only list giving
 * them in one fixed order.
 */
using System.Collections.Generic;

namespace SytaRio.Core.Models;

public static class HardwareFingerprintFieldNames
{
    public const string SystemUuid = "UUID";
    public const string BiosSerialNumber = "BIOS_SERIAL";
    public const string BaseBoardSerialNumber = "BASEBOARD_SERIAL";
    public const string BaseBoardProduct = "BASEBOARD_PRODUCT";
    public const string SystemEnclosureSerialNumber = "SYSTEM_ENCLOSURE_SERIAL";
    public const string ProcessorId = "CPU_ID";
    public const string SystemDriveVolumeSerial = "SYSTEM_DRIVE_VOLUME_SERIAL";
    public const string MachineGuid = "MACHINE_GUID";
    public const string TpmPresence = "TPM";

    /// <summary>
    /// Lists each of the nine keys exactly once, in declaration order; a new key must also be added
    /// here to appear in this sequence.
    /// </summary>
    public static readonly IReadOnlyList<string> OrderedFields =
    [
        SystemUuid,
        BiosSerialNumber,
        BaseBoardSerialNumber,
        BaseBoardProduct,
        SystemEnclosureSerialNumber,
        ProcessorId,
        SystemDriveVolumeSerial,
        MachineGuid,
        TpmPresence
    ];
}
