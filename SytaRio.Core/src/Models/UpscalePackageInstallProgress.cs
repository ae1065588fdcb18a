/*
 * Immutable snapshot of a package install's stage and its completed-of-total unit counts.
 */
namespace SytaRio.Core.Models;

public sealed record UpscalePackageInstallProgress
{
    public UpscalePackageInstallStage Stage { get; init; }

    public int CompletedUnits { get; init; }

    public int TotalUnits { get; init; }
}
