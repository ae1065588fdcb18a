/*
 * Export formats; WriteToFiles is zero, so it is the default format.
 */
namespace SytaRio.Core.Models;

public enum ExportFormat
{
    WriteToFiles,
    ExiftoolSidecar,
    Csv,
}
