/*
 * Holds a license's fields as an immutable record whose required members must be set in the object
 * initializer, and derives whether the license counts as a trial.
 */
namespace SytaRio.Core.Models;

public sealed record LicenseInfo
{
    public required Guid LicId { get; init; }

    public required string Product { get; init; }

    public required string Type { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }

    public DateTimeOffset? ValidUntil { get; init; }

    public required DateTimeOffset MaintenanceUntil { get; init; }

    public int GraceDays { get; init; }

    public required string KeyId { get; init; }

    public string RevocationCheck { get; init; } = "optional";

    public Guid? ActivationId { get; init; }

    public string? HwBindingMode { get; init; } = "none";

    public string? HwBindingFingerprint { get; init; }

    public required IReadOnlyList<LicenseEntitlementInfo> Entitlements { get; init; }

    public DateTimeOffset? EvalWindowUntil { get; init; }

    public string? EvalVersion { get; init; }

    /// <summary>
    /// True if an evaluation window end is set, whatever Type says, or if Type equals trial
    /// ignoring case, so "TRIAL" also counts.
    /// </summary>
    public bool IsTrialLike => EvalWindowUntil is not null ||
                               string.Equals(Type, "trial", StringComparison.OrdinalIgnoreCase);
}
