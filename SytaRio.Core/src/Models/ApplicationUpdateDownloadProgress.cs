/*
 * Immutable download progress snapshot with a stage label and bytes received; total and percent
 * may be absent.
 */
namespace SytaRio.Core.Models
{
    public sealed class ApplicationUpdateDownloadProgress
    {
        public string Stage { get; init; } = string.Empty;

        public long BytesReceived { get; init; }

        public long? TotalBytes { get; init; }

        public double? Percent { get; init; }
    }
}
