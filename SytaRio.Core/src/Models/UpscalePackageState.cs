/*
 * Immutable snapshot of an upscale package: install, validity and in-progress flags, file lists,
 * install path and last validation time.
 */
namespace SytaRio.Core.Models;

public sealed record UpscalePackageState
{
    public bool IsInstalled { get; init; }

    public bool IsValid { get; init; }

    /// <summary>
    /// Both file lists default to empty rather than null.
    /// </summary>
    public IReadOnlyList<string> MissingFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> InstalledFiles { get; init; } = Array.Empty<string>();

    public DateTime? LastValidationUtc { get; init; }

    public string InstallPath { get; init; } = string.Empty;

    public bool IsInstalling { get; init; }
}
