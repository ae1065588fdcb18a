/*
 * Describes a package install: whether it is present, valid or installing, its path, which files
 * exist or are missing, and its last validation.
 */
namespace SytaRio.Core.Models;

public sealed record AstroPackageState
{
    public bool IsInstalled { get; init; }

    public bool IsValid { get; init; }

    public IReadOnlyList<string> MissingFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> InstalledFiles { get; init; } = Array.Empty<string>();

    public DateTime? LastValidationUtc { get; init; }

    public string InstallPath { get; init; } = string.Empty;

    public bool IsInstalling { get; init; }
}
