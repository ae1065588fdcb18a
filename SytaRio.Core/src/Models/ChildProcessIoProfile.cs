/*
 * I/O profiles for child processes; NonDiskIo is zero, the default value.
 */
namespace SytaRio.Core.Models;

public enum ChildProcessIoProfile
{
    NonDiskIo,
    DiskIoHeavy,
    DrainedStdErrCaptured,
    MediaExtract,
    StandardAsync,
    Captured,
    CapturedWithBidirectionalStdin,
}
