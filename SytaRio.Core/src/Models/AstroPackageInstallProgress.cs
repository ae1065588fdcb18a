/*
 * Reports the install stage and completed units out of a total.
 */
namespace SytaRio.Core.Models;

public sealed record AstroPackageInstallProgress
{
    public AstroPackageInstallStage Stage { get; init; }

    public int CompletedUnits { get; init; }

    public int TotalUnits { get; init; }
}
